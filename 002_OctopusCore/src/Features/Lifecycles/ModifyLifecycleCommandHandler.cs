/*
 * Handles ModifyLifecycleCommand by validating the input, loading the stored lifecycle, applying
 * the new values and saving it. Checks on the command itself run before the store is read. The
 * phase rebuild and the license check run on the loaded model and may throw after it has been
 * changed, but the store is updated only once both pass. The response maps the saved model back to
 * a LifecycleResource.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Lifecycles.Mapping;
using Octopus.Core.Features.Lifecycles.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Lifecycles
{
    public class ModifyLifecycleCommandHandler : IHandleCommand<ModifyLifecycleCommand, ModifyLifecycleResponse>
    {
        readonly LegacyPhaseUpdater phaseUpdater;
        readonly LifecycleRetentionPolicyLicenseChecker retentionPolicyLicenseChecker;
        readonly IDocumentStore<Lifecycle, string> documentStore;
        readonly ISlugProvider<Lifecycle, string> slugProvider;

        public ModifyLifecycleCommandHandler(IDocumentStore<Lifecycle, string> documentStore,
            LegacyPhaseUpdater phaseUpdater,
            LifecycleRetentionPolicyLicenseChecker retentionPolicyLicenseChecker, 
            ISlugProvider<Lifecycle, string> slugProvider)
        {
            this.documentStore = documentStore;
            this.phaseUpdater = phaseUpdater;
            this.retentionPolicyLicenseChecker = retentionPolicyLicenseChecker;
            this.slugProvider = slugProvider;
        }

        public async Task<ModifyLifecycleResponse> Handle(ModifyLifecycleCommand command, CancellationToken cancellationToken)
        {
            // Missing retention policies fall back to RetentionPeriod.Default(), so the checks and
            // mappings below never see null.
            var releaseRetentionPolicy = command.ReleaseRetentionPolicy ?? RetentionPeriod.Default();
            var tentacleRetentionPolicy = command.TentacleRetentionPolicy ?? RetentionPeriod.Default();

            // Empty, over-long or "all" phase names are rejected before the document is loaded.
            if (command.Phases.Any(p => p.HasInvalidPhaseName()))
                throw new DomainException("One or more phases have a blank name.");

            if (releaseRetentionPolicy.QuantityToKeep < 0)
            {
                throw new DomainException("Please provide a valid quantity for retention policy.");
            }
            
            if (tentacleRetentionPolicy.QuantityToKeep < 0)
            {
                throw new DomainException("Please provide a valid quantity for tentacle retention policy.");
            }

            var model = await documentStore.GetAsync(command.Id.Value, cancellationToken);

            model.Name = command.Name;
            model.Description = command.Description.TrimAndVerifyLengthLessThan(10240);
            model.ReleaseRetentionPolicy = releaseRetentionPolicy.ToReleaseRetentionPolicy();
            model.TentacleRetentionPolicy = tentacleRetentionPolicy.ToTentacleRetentionPolicy();
            // A null or empty slug keeps the stored slug or generates one scoped to the space; a
            // supplied slug is used as given.
            var slug = string.IsNullOrEmpty(command.Slug)
                ? await slugProvider.GetExistingOrNewSlug(model, SlugScoping.ForSpace<Lifecycle>(command.SpaceId), cancellationToken)
                : command.Slug;
            model.ChangeSlug(slug);
            // This must run before the license check, which reads the retention policies of the
            // rebuilt phases.
            await phaseUpdater.UpdatePhasesOnModel(model, command.Phases, cancellationToken);
            retentionPolicyLicenseChecker.Check(model);
            await documentStore.Update(model, cancellationToken);

            return new ModifyLifecycleResponse(model.ToLifecycleResource());
        }
    }
}

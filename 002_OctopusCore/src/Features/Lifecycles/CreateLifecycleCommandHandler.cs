/*
 * Creates a lifecycle from a create command and returns it as a resource. Handle resolves both
 * retention policies, rejects commands with a blank phase name, allocates an id and a slug, and
 * builds the Lifecycle model. The phases are then applied to the model and two license checks run
 * on the finished model. Only after all of that does it add the model to the store. The order
 * matters: validation comes before any id is allocated, the checks see the phases, and a throwing
 * check stops the add.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Deployments;
using Octopus.Core.Features.Lifecycles.Mapping;
using Octopus.Core.Features.Lifecycles.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Lifecycles.Retention;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Lifecycles
{
    public class CreateLifecycleCommandHandler : IHandleCommand<CreateLifecycleCommand, CreateLifecycleResponse>
    {
        readonly LegacyPhaseUpdater phaseUpdater;
        readonly LifecycleRetentionPolicyLicenseChecker retentionPolicyLicenseChecker;
        readonly IPriorityTaskLicenseChecker priorityTaskLicenseChecker;
        readonly IDocumentStore<Lifecycle, string> documentStore;
        readonly ISlugProvider<Lifecycle, string> slugProvider;

        public CreateLifecycleCommandHandler(
            IDocumentStore<Lifecycle, string> documentStore,
            LegacyPhaseUpdater phaseUpdater,
            ISlugProvider<Lifecycle, string> slugProvider,
            LifecycleRetentionPolicyLicenseChecker retentionPolicyLicenseChecker,
            IPriorityTaskLicenseChecker priorityTaskLicenseChecker)
        {
            this.documentStore = documentStore;
            this.phaseUpdater = phaseUpdater;
            this.slugProvider = slugProvider;
            this.retentionPolicyLicenseChecker = retentionPolicyLicenseChecker;
            this.priorityTaskLicenseChecker = priorityTaskLicenseChecker;
        }

        public async Task<CreateLifecycleResponse> Handle(CreateLifecycleCommand command, CancellationToken cancellationToken)
        {
            // A missing retention policy on the command falls back to the matching Default(), so
            // the model always gets both policies.
            var releaseRetentionPolicy = command.ReleaseRetentionPolicy?.ToReleaseRetentionPolicy() ?? ReleaseRetentionPolicy.Default();
            var tentacleRetentionPolicy = command.TentacleRetentionPolicy?.ToTentacleRetentionPolicy() ?? TentacleRetentionPolicy.Default();

            // This check runs before AllocateId, so a command with a blank phase name throws
            // before any id is requested.
            if (command.Phases.Any(p => p.HasInvalidPhaseName()))
            {
                throw new DomainException("One or more phases have a blank name.");
            }

            var lifecycleId = await documentStore.AllocateId(cancellationToken);
            // A null or empty slug on the command is derived from the name, scoped to the
            // command's space; any non-empty slug given is used as is.
            var slug = !string.IsNullOrEmpty(command.Slug)
                ? command.Slug
                : await slugProvider.DeriveSlugFromName(command.Name, SlugScoping.ForSpace<Lifecycle>(command.SpaceId), cancellationToken);

            // The description is trimmed and limited to 10 * 1024 = 10240 characters before it is
            // set on the new model.
            var model = new Lifecycle(command.SpaceId, LifecycleIdExtensionMethods.ToLifecycleId(lifecycleId), command.Name, slug)
            {
                Description = command.Description.TrimAndVerifyLengthLessThan(10 * 1024),
                ReleaseRetentionPolicy = releaseRetentionPolicy,
                TentacleRetentionPolicy = tentacleRetentionPolicy,
            };

            // Phases are written onto the model before the license checks, so those checks inspect
            // the complete lifecycle including its phases.
            await phaseUpdater.UpdatePhasesOnModel(model, command.Phases, cancellationToken);

            // Both checks run on the fully built model; if either throws, Add below is never
            // reached and nothing is stored.
            retentionPolicyLicenseChecker.Check(model);
            priorityTaskLicenseChecker.Check(model);

            await documentStore.Add(model, cancellationToken);

            // The response is mapped from the same model instance that was just added.
            return new CreateLifecycleResponse(model.ToLifecycleResource());
        }
    }
}

/*
 * Overwrites the parameter set of a project template at a resolved Git ref with the parameters in
 * the command. Handle checks the toggle and the license, resolves the ref, and converts each
 * parameter resource into a model parameter through the control type registry. It then builds a
 * fresh set and writes it with Add or Update, depending on whether a set already exists. The
 * existing set is loaded only to make that choice; none of its contents carry over.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.VersionControlSystemStorage;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProjectTemplates
{
    public class ModifyProjectTemplateParameterSetCommandHandler : IHandleCommand<ModifyProjectTemplateParameterSetCommand, ModifyProjectTemplateParameterSetResponse>
    {
        readonly ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle;
        readonly IDocumentStore<ProjectTemplateParameterSet, ProjectTemplateParameterSetIdentifier> parameterSetDocumentStore;
        readonly IGitRefResolver gitRefResolver;
        readonly IGitTransactionMetadata gitTransactionMetadata;
        readonly IControlTypeRegistry controlTypeRegistry;
        readonly ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker;

        public ModifyProjectTemplateParameterSetCommandHandler(
            ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle,
            IDocumentStore<ProjectTemplateParameterSet, ProjectTemplateParameterSetIdentifier> parameterSetDocumentStore,
            IGitRefResolver gitRefResolver,
            IGitTransactionMetadata gitTransactionMetadata,
            IControlTypeRegistry controlTypeRegistry,
            ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker)
        {
            this.projectTemplatesFeatureToggle = projectTemplatesFeatureToggle;
            this.parameterSetDocumentStore = parameterSetDocumentStore;
            this.gitRefResolver = gitRefResolver;
            this.gitTransactionMetadata = gitTransactionMetadata;
            this.controlTypeRegistry = controlTypeRegistry;
            this.projectTemplatesLicenseChecker = projectTemplatesLicenseChecker;
        }

        public async Task<ModifyProjectTemplateParameterSetResponse> Handle(ModifyProjectTemplateParameterSetCommand command, CancellationToken cancellationToken)
        {
            if (!await projectTemplatesFeatureToggle.IsEnabled(cancellationToken))
            {
                throw new EntityNotFoundException("Project templates feature toggle is not enabled.");
            }

            projectTemplatesLicenseChecker.CheckProjectTemplates();

            var platformHubConnectionId = "platformhubconnection".ToPlatformHubConnectionId();

            var templateGitRef = await gitRefResolver.Resolve(platformHubConnectionId, command.GitRef, cancellationToken);
            // The identifier combines the template slug with the resolved ref, so each ref holds
            // its own parameter set.
            var parameterSetId = new ProjectTemplateParameterSetIdentifier(command.TemplateSlug, templateGitRef);

            // Only whether this is null is used later; its parameters are never read.
            var existingParameterSet = await parameterSetDocumentStore.GetOrNullAsync(parameterSetId, cancellationToken);

            // Each parameter's variable type is derived from its control-type display setting
            // through the registry (see GetVariableType). An empty parameter list produces an
            // empty set, which replaces whatever was stored.
            var parameters = command.ParameterSet.Parameters.Select(p => p.ToProjectTemplateParameter(controlTypeRegistry)).ToList();
            // The slug is taken from the identifier and the ref is the resolved one, so the new
            // set targets the same document as the lookup.
            var parameterSet = new ProjectTemplateParameterSet(parameterSetId.ProjectTemplateSlug, templateGitRef, parameters);

            // With no ChangeDescription, the commit message is left as the transaction metadata
            // already has it.
            if (command.ChangeDescription != null)
            {
                gitTransactionMetadata.SetCommitMessage(command.ChangeDescription);
            }

            // A set that did not exist at this ref is added; otherwise the new set replaces the
            // stored one wholesale.
            if (existingParameterSet == null)
            {
                await parameterSetDocumentStore.Add(parameterSet, cancellationToken);
            }
            else
            {
                await parameterSetDocumentStore.Update(parameterSet, cancellationToken);
            }

            // Returns the incoming parameter set resource as received, not a conversion of the
            // stored model.
            return new ModifyProjectTemplateParameterSetResponse(command.ParameterSet);
        }
    }
}

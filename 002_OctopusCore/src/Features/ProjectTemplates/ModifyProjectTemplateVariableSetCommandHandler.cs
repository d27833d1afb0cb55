/*
 * Saves a project template's non-sensitive variables to the Git-backed store at a resolved ref.
 * Handle checks the toggle and the license, rejects any sensitive variable, and resolves the ref.
 * It then builds a new variable set at version 0 from the command and writes it with Add or
 * Update, depending on whether a set exists at that ref. It is the counterpart of the
 * sensitive-variable handler, which keys its set by slug in the database and checks versions; this
 * one keys by slug and ref and compares no versions.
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
using Octopus.Core.Persistence;
using Octopus.Core.Resources.ProjectTemplates;
using Octopus.Core.VersionControlSystemStorage;
using CalvaDor.Extensibility.Mediator;
using Octopus.Variables;

namespace Octopus.Core.Features.ProjectTemplates
{
    public class ModifyProjectTemplateVariableSetCommandHandler : IHandleCommand<ModifyProjectTemplateVariableSetCommand, ModifyProjectTemplateVariableSetResponse>
    {
        readonly ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle;
        readonly IDocumentStore<ProjectTemplateVariableSet, ProjectTemplateVariableSetIdentifier> variableSetDocumentStore;
        readonly IGitRefResolver gitRefResolver;
        readonly IGitTransactionMetadata gitTransactionMetadata;
        readonly ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker;

        public ModifyProjectTemplateVariableSetCommandHandler(
            ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle,
            IDocumentStore<ProjectTemplateVariableSet, ProjectTemplateVariableSetIdentifier> variableSetDocumentStore,
            IGitRefResolver gitRefResolver,
            IGitTransactionMetadata gitTransactionMetadata,
            ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker)
        {
            this.projectTemplatesFeatureToggle = projectTemplatesFeatureToggle;
            this.variableSetDocumentStore = variableSetDocumentStore;
            this.gitRefResolver = gitRefResolver;
            this.gitTransactionMetadata = gitTransactionMetadata;
            this.projectTemplatesLicenseChecker = projectTemplatesLicenseChecker;
        }

        public async Task<ModifyProjectTemplateVariableSetResponse> Handle(ModifyProjectTemplateVariableSetCommand command, CancellationToken cancellationToken)
        {
            if (!await projectTemplatesFeatureToggle.IsEnabled(cancellationToken))
            {
                throw new EntityNotFoundException("Project templates feature toggle is not enabled.");
            }

            projectTemplatesLicenseChecker.CheckProjectTemplates();

            // Checked before the ref is resolved, so a request with even one sensitive variable
            // fails without touching Git. An empty list passes.
            EnsureNoSensitiveVariables(command.Variables);

            var platformHubConnectionId = "platformhubconnection".ToPlatformHubConnectionId();

            var gitRef = await gitRefResolver.Resolve(platformHubConnectionId, command.GitRef, cancellationToken);
            // Unlike the sensitive set's id, this id includes the resolved ref, so each ref has
            // its own variable set.
            var variableSetId = new ProjectTemplateVariableSetGitId(command.TemplateSlug, gitRef);

            // Only whether this is null is used, to choose between Add and Update; its variables
            // and version are never read.
            var existingVariableSet = await variableSetDocumentStore.GetOrNullAsync(variableSetId, cancellationToken);

            // Version 0 is passed on every write here, and the command's version is not consulted.
            var newVariableSet = new ProjectTemplateVariableSet(
                command.TemplateSlug,
                variableSetId,
                command.Variables.ToVariableCollection(),
                0);

            // Always set a commit message, it makes handling more consistent
            gitTransactionMetadata.SetCommitMessage(command.ChangeDescription ?? "Update variables");

            // Either way the new set replaces the stored one wholesale, so any variable missing
            // from the command is dropped.
            if (existingVariableSet == null)
            {
                await variableSetDocumentStore.Add(newVariableSet, cancellationToken);
            }
            else
            {
                await variableSetDocumentStore.Update(newVariableSet, cancellationToken);
            }

            // The response comes from the set just written, not from reading the store again.
            return new ModifyProjectTemplateVariableSetResponse(newVariableSet.ToProjectTemplateVariablesResource());
        }

        static void EnsureNoSensitiveVariables(System.Collections.Generic.IList<ProjectTemplateVariableResource> variables)
        {
            if (variables.Any(v => v.Type == VariableType.Sensitive))
            {
                throw new DomainException("Sensitive variables cannot be saved to git. Use the sensitive variables route to save sensitive variables to the database.");
            }
        }
    }
}

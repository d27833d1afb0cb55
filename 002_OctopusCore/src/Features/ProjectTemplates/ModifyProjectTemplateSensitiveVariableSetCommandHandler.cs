/*
 * Saves a project template's sensitive variables to the database rather than to Git, and uses a
 * version number to keep concurrent edits from overwriting each other. Handle checks the toggle
 * and the license, rejects any non-sensitive variable, and derives the database id from the
 * template slug alone. If no set exists, it adds a fresh one at version 0. If one exists, it
 * checks the caller's version, replaces the variables and increments the version before calling
 * Update. No Git ref is resolved and no commit message is set.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Persistence;
using Octopus.Core.Resources.ProjectTemplates;
using CalvaDor.Extensibility.Mediator;
using Octopus.Variables;

namespace Octopus.Core.Features.ProjectTemplates
{
    public class ModifyProjectTemplateSensitiveVariableSetCommandHandler : IHandleCommand<ModifyProjectTemplateSensitiveVariableSetCommand, ModifyProjectTemplateSensitiveVariableSetResponse>
    {
        readonly ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle;
        readonly IDocumentStore<ProjectTemplateVariableSet, ProjectTemplateVariableSetIdentifier> variableSetDocumentStore;
        readonly ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker;

        public ModifyProjectTemplateSensitiveVariableSetCommandHandler(
            ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle,
            IDocumentStore<ProjectTemplateVariableSet, ProjectTemplateVariableSetIdentifier> variableSetDocumentStore,
            ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker)
        {
            this.projectTemplatesFeatureToggle = projectTemplatesFeatureToggle;
            this.variableSetDocumentStore = variableSetDocumentStore;
            this.projectTemplatesLicenseChecker = projectTemplatesLicenseChecker;
        }

        public async Task<ModifyProjectTemplateSensitiveVariableSetResponse> Handle(ModifyProjectTemplateSensitiveVariableSetCommand command, CancellationToken cancellationToken)
        {
            if (!await projectTemplatesFeatureToggle.IsEnabled(cancellationToken))
            {
                throw new EntityNotFoundException("Project templates feature toggle is not enabled.");
            }

            projectTemplatesLicenseChecker.CheckProjectTemplates();

            // Runs before any lookup, so a list containing any non-sensitive variable is rejected
            // with nothing read or written. An empty list passes, because Any finds no offender.
            EnsureOnlySensitiveVariables(command.Variables);

            // The id depends only on the slug, so a template has one sensitive variable set no
            // matter which Git ref is being edited.
            var variableSetId = ProjectTemplateVariableSetDatabaseId.DeriveFromProjectTemplateSlug(command.TemplateSlug);

            var existingVariableSet = await variableSetDocumentStore.GetOrNullAsync(variableSetId, cancellationToken);

            // Built on both paths: it is stored as-is when no set exists, and otherwise serves
            // only as the source of the converted variables.
            var newVariableSet = new ProjectTemplateVariableSet(
                command.TemplateSlug,
                variableSetId,
                command.Variables.ToVariableCollection(),
                0);

            // A first save skips the version check, so any version sent in the command is
            // accepted.
            if (existingVariableSet == null)
            {
                await variableSetDocumentStore.Add(newVariableSet, cancellationToken);
                return new ModifyProjectTemplateSensitiveVariableSetResponse(newVariableSet.ToProjectTemplateVariablesResource());
            }

            // Optimistic concurrency check. For example, if the stored version is 3 and the
            // command sends 3, the save goes through and the stored version becomes 4; a later
            // command still sending 3 is rejected here.
            if (existingVariableSet.Version != command.Version)
            {
                throw new DomainException("Changes to these variables could not be saved, because another user has made changes to the variables between when you started editing and when you saved your changes. Please reload or open a new tab to make your changes.");
            }

            // The existing entity is changed in place rather than replaced, so its version number
            // is kept. IncrementVersion runs after the check, so the next save must send the new
            // number.
            existingVariableSet.ReplaceAllVariables(newVariableSet.Variables);
            existingVariableSet.IncrementVersion();

            await variableSetDocumentStore.Update(existingVariableSet, cancellationToken);
            return new ModifyProjectTemplateSensitiveVariableSetResponse(existingVariableSet.ToProjectTemplateVariablesResource());
        }

        static void EnsureOnlySensitiveVariables(System.Collections.Generic.IList<ProjectTemplateVariableResource> variables)
        {
            if (variables.Any(v => v.Type != VariableType.Sensitive))
            {
                throw new DomainException("Only sensitive variables can be saved via this route. Non-sensitive variables must be saved to the Git repository using the standard variables route.");
            }
        }
    }
}

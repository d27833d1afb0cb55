/*
 * Applies edits from the variables page to a project. It checks project edit rights, plus
 * environment edit and view rights, for each edited row. It then splits edited rows into additions
 * (no Id, not deleted), updates (Id, not deleted) and deletions (Id, deleted) and applies them to
 * project.Variables in that order. Finally it stores a project-edited event and calls SaveChanges
 * once.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Security;
using Octopus.Portal.Application.Authentication;
using Raven.Client;

namespace Octopus.Portal.ViewModels.Variables
{
    public class SaveVariablesCommand
    {
        private readonly IDocumentSession session;
        private readonly IOctopusPrincipal currentPrincipal;

        public SaveVariablesCommand(IDocumentSession session, IOctopusPrincipal currentPrincipal)
        {
            this.session = session;
            this.currentPrincipal = currentPrincipal;
        }

        public void Execute(VariablesModel model, Project project)
        {
            currentPrincipal.VerifyAuthorizedFor<ProjectEditPermission>(project.Id);

            var modifications = (model.Variables ?? new List<VariableViewModel>()).Where(v => v.IsEdited);
            // Rights are checked on the environment each row is being given.
            // AssertPermissionToEdit later checks the environment the stored variable already has,
            // so moving a variable between environments needs rights on both.
            foreach (var modification in modifications)
            {
                currentPrincipal.VerifyAuthorizedFor<VariablesEditPermission>(project.Id, modification.EnvironmentId);
                currentPrincipal.VerifyAuthorizedFor<VariablesViewPermission>(project.Id, modification.EnvironmentId);
            }

            var canEdit = (model.Variables ?? new List<VariableViewModel>()).Where(v => v != null && v.IsEdited).ToList();
            // A row with no Id that is marked deleted falls into none of the three groups, so a
            // row added and removed before saving is simply dropped.
            var added = canEdit.Where(v => string.IsNullOrWhiteSpace(v.Id) && !v.IsDeleted);
            var deleted = canEdit.Where(v => !string.IsNullOrWhiteSpace(v.Id) && v.IsDeleted);
            var modified = canEdit.Where(v => !string.IsNullOrWhiteSpace(v.Id) && !v.IsDeleted);

            ApplyAdditions(project, added);
            ApplyModifications(project, modified);
            ApplyDeletions(project, deleted);

            session.Store(new ProjectEditedEvent(project.Id, currentPrincipal.Id) { Action = "made changes to the project variables" });
            session.SaveChanges();
        }

        private void ApplyDeletions(Project project, IEnumerable<VariableViewModel> deleted)
        {
            foreach (var item in deleted)
            {
                // Deletions whose Id matches no stored variable are ignored.
                var original = project.Variables.FirstOrDefault(v => v.Id == item.Id);
                if (original != null)
                {
                    AssertPermissionToEdit(project, original);

                    project.Variables.Remove(original);
                }
            }
        }

        private void ApplyModifications(Project project, IEnumerable<VariableViewModel> modified)
        {
            foreach (var item in modified)
            {
                // Unknown Ids are skipped and never turned into additions.
                var original = project.Variables.FirstOrDefault(v => v.Id == item.Id);

                if (original != null)
                {
                    AssertPermissionToEdit(project, original);

                    ApplyChange(item, original);
                }
            }
        }

        private void ApplyAdditions(Project project, IEnumerable<VariableViewModel> added)
        {
            foreach (var item in added)
            {
                // The constructor sets name and value, then ApplyChange fills the scope fields and
                // turns a null value into an empty string.
                project.Variables.Add(ApplyChange(item, new Variable(item.Name, item.Value)));
            }
        }

        private Variable ApplyChange(VariablePostModel model, Variable variable)
        {
            // Blank scope values are stored as null, e.g. an EnvironmentId of "  " is saved as
            // null rather than whitespace.
            variable.EnvironmentId = string.IsNullOrWhiteSpace(model.EnvironmentId) ? null : model.EnvironmentId;
            variable.StepId = string.IsNullOrWhiteSpace(model.StepId) ? null : model.StepId;
            variable.Role = string.IsNullOrWhiteSpace(model.Role) ? null : model.Role;
            variable.MachineId = string.IsNullOrWhiteSpace(model.MachineId) ? null : model.MachineId;
            variable.Name = model.Name;
            variable.Value = model.Value ?? string.Empty;

            return variable;
        }

        private void AssertPermissionToEdit(Project project, Variable original)
        {
            currentPrincipal.VerifyAuthorizedFor<VariablesEditPermission>(project.Id, original.EnvironmentId);
            currentPrincipal.VerifyAuthorizedFor<VariablesViewPermission>(project.Id, original.EnvironmentId);
        }
    }
}

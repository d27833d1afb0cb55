/*
 * Applies a posted set of variable edits to a project and saves the session. Execute checks three
 * permissions, then sorts the posted variables by whether they carry an id and whether they are
 * flagged deleted. It adds, updates and removes project variables, using ApplyChange to copy the
 * fields, and ends with one SaveChanges call.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model;
using Octopus.Core.Model.Security;
using Octopus.Portal.Application.Authentication;
using Raven.Client;

namespace Octopus.Portal.Models.Variables
{
    public class SaveVariablesCommand
    {
        readonly IDocumentSession session;

        public SaveVariablesCommand(IDocumentSession session)
        {
            this.session = session;
        }

        public void Execute(VariablesModel model, Project project)
        {
            // The permission checks come before any environment query or change to the project's
            // variables.
            OctopusPrincipal.Current.VerifyAuthorizedFor<ProjectEditPermission>(project.Id);
            OctopusPrincipal.Current.VerifyAuthorizedFor<VariablesEditPermission>(project.Id);
            OctopusPrincipal.Current.VerifyAuthorizedFor<VariablesViewPermission>(project.Id);

            var environments = session.Query<DeploymentEnvironment>().ToList();
            // A null list is treated as empty, and null entries are skipped.
            var allVariables = (model.Variables ?? new List<VariableViewModel>()).Where(v => v != null).ToList();
            var newVariables = allVariables.Where(v => string.IsNullOrWhiteSpace(v.Id) && !v.IsDeleted); // Ignore new variables that have been added and deleted
            var deletedVariables = allVariables.Where(v => !string.IsNullOrWhiteSpace(v.Id) && v.IsDeleted);
            var existingVariables = allVariables.Where(v => !string.IsNullOrWhiteSpace(v.Id) && !v.IsDeleted);

            foreach (var addedVariable in newVariables)
                project.Variables.Add(ApplyChange(addedVariable, new Variable(addedVariable.Name, addedVariable.Value), environments));

            foreach (var modifiedVariable in existingVariables)
            {
                // Posted rows with an id are matched to project variables by id. An id with no
                // match is skipped here and again in the delete pass.
                var v = project.Variables.FirstOrDefault(x => x.Id == modifiedVariable.Id);
                if (v != null)
                    ApplyChange(modifiedVariable, v, environments);
            }

            foreach (var deletedVariable in deletedVariables)
            {
                var v = project.Variables.FirstOrDefault(x => x.Id == deletedVariable.Id);
                if (v != null)
                    project.Variables.Remove(v);
            }

            // Changes are persisted only here, once, after the add, update and delete passes.
            session.SaveChanges();
        }

        Variable ApplyChange(VariablePostModel model, Variable variable, IList<DeploymentEnvironment> environments)
        {
            // Blank or whitespace-only scope ids are stored as null.
            variable.EnvironmentId = string.IsNullOrWhiteSpace(model.EnvironmentId) ? null : model.EnvironmentId;
            variable.StepId = string.IsNullOrWhiteSpace(model.StepId) ? null : model.StepId;
            // The machine's environment is found by searching every queried environment for that
            // machine id. First throws if no environment contains it, so a posted machine id must
            // exist in one of them.
            variable.Machine = string.IsNullOrWhiteSpace(model.MachineId) ? null : new MachineReference(environments.First(e => e.Machines.Any(m => m.Id == model.MachineId)).Id, model.MachineId);
            variable.Name = model.Name;
            // A null value is saved as an empty string.
            variable.Value = model.Value ?? string.Empty;
            return variable;
        }
    }
}

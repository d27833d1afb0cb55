/*
 * Removes a step from a project together with every project variable tied to that step's id, after
 * an edit permission check, then saves the session.
 */
using System.Linq;
using Octopus.Core.Model;
using Octopus.Portal.Application.Authentication;
using Octopus.Core.Model.Security;

namespace Octopus.Portal.Models.Steps
{
    public class DeleteStepCommand
    {
        private readonly Raven.Client.IDocumentSession session;

        public DeleteStepCommand(Raven.Client.IDocumentSession session)
        {
            this.session = session;
        }

        public void Execute(Project project, string stepId)
        {
            OctopusPrincipal.Current.VerifyAuthorizedFor<ProjectEditPermission>(project.Id);

            // First throws when no step has this id, so in that case nothing is removed or saved.
            var step = project.Steps.First(s => s.Id == stepId);
            project.Steps.Remove(step);
            project.Variables.RemoveWhere(v => v.StepId == step.Id);
            session.SaveChanges();
        }
    }
}

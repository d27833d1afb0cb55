/*
 * Deletes an environment for administrators and strips references to it from every project.
 */
using System.Linq;
using Octopus.Core.Model;
using Octopus.Core.Model.Security;
using Octopus.Portal.Application.Authentication;
using Raven.Client;

namespace Octopus.Portal.Models.Environments
{
    public class DeleteEnvironmentCommand
    {
        private readonly IDocumentSession session;

        public DeleteEnvironmentCommand(IDocumentSession session)
        {
            this.session = session;
        }

        public void Execute(string id)
        {
            OctopusPrincipal.Current.VerifyIsOctopusAdministrator();

            var environment = session.Load<DeploymentEnvironment>(id);
            session.Delete(environment);

            // The command never calls SaveChanges. The delete and the project edits stay pending
            // in the session until the caller saves it.
            CascadeDeletion(environment);
        }

        private void CascadeDeletion(DeploymentEnvironment environment)
        {
            var projects = session.Query<Project>().ToList();
            foreach (var project in projects)
            {
                foreach (var step in project.Steps.OfType<ITargetMachines>())
                {
                    step.DestinationMachines.RemoveWhere(m => m.EnvironmentId == environment.Id);
                }
                // This removes variables scoped to the environment directly, and variables scoped
                // to a machine that sits in the environment.
                project.Variables.RemoveWhere(v => v.EnvironmentId == environment.Id || (v.Machine != null && v.Machine.EnvironmentId == environment.Id));
            }
        }
    }
}

/*
 * Removes one machine from its environment, after an edit-permission check on that environment,
 * and then strips the machine from each project's step destinations and variables.
 */
using System.Linq;
using Octopus.Core.Model;
using Octopus.Core.Model.Security;
using Octopus.Portal.Application.Authentication;
using Raven.Client;

namespace Octopus.Portal.Models.Environments
{
    public class DeleteMachineCommand
    {
        private readonly IDocumentSession session;

        public DeleteMachineCommand(IDocumentSession session)
        {
            this.session = session;
        }

        public void Execute(string environmentId, string id)
        {
            // Permission is checked against the environment id passed in, before anything is
            // loaded.
            OctopusPrincipal.Current.VerifyAuthorizedFor<EnvironmentsEditPermission>(environmentId);

            var environment = session.Load<DeploymentEnvironment>(environmentId);
            // First throws if the environment has no machine with this id, so nothing is removed
            // or cascaded in that case.
            var machine = environment.Machines.First(m => m.Id == id);
            environment.Machines.Remove(machine);

            CascadeDeletion(environment, machine);
        }

        /// <summary>
        /// Like the environment command, this never calls SaveChanges, so the removals stay pending
        /// in the session.
        /// </summary>
        private void CascadeDeletion(DeploymentEnvironment environment, Machine machine)
        {
            var projects = session.Query<Project>().ToList();
            foreach (var project in projects)
            {
                foreach (var step in project.Steps.OfType<ITargetMachines>())
                {
                    // This matches by MachineId alone, across every project.
                    step.DestinationMachines.RemoveWhere(m => m.MachineId == machine.Id);
                }
                project.Variables.RemoveWhere(v => v.Machine != null && v.Machine.MachineId == machine.Id);
            }
        }
    }
}

/*
 * Auto-deploy criterion that passes when the machine carries a role used by the item's earlier
 * deployment. A missing deployment id or a deployment that no longer loads also passes; only a
 * loaded deployment whose roles the machine does not apply to fails, and that is logged.
 */
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Resources.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Web.Infrastructure;
using Nevermore;

namespace CalvaDor.Schedules.AutoDeployments.Criteria
{
    public class MachineRolesApplicableToDeploymentCriteria : AutoDeployCriteria
    {
        readonly IOctopusRelationalStore store;

        public MachineRolesApplicableToDeploymentCriteria(ILog log, IOctopusRelationalStore store) : base(log)
        {
            this.store = store;
        }

        public override bool MeetsCriteria(AutoDeployMachine autoDeployMachine, AutoDeployItem autoDeployItem)
        {
            var deploymentId = autoDeployItem.DeploymentId;
            var machine = autoDeployMachine.DeploymentTarget;

            if (deploymentId == null)
            {
                // If the deployment still exists it will get deleted on the next deployment, due to the release being deleted. 
                return true;
            }

            using (var transaction = store.BeginTransaction())
            {
                var previousDeployment = transaction.Load<Deployment>(deploymentId);
                // The deployment may have been removed since the item was recorded, so a missing
                // row lets the check pass.
                if (previousDeployment == null)
                {
                    return true;
                }
                // Roles are gathered with the same transaction, so this must happen before it is
                // disposed.
                var rolesInvolvedInDeployment = previousDeployment.GetRolesInvolvedInDeployment(transaction);

                if (machine.AppliesToRoles(rolesInvolvedInDeployment))
                {
                    return true;
                }
                
            }

            LogFailedMatch(autoDeployMachine, autoDeployItem,
                "the machine did not match any of the roles in the original deployment"
            );
            
            return false;
        }
    }
}

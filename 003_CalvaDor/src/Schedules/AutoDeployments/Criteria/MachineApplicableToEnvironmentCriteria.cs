/*
 * Passes a machine for an auto-deploy item only when the item's environment id is among the
 * machine's environment ids, and logs a verbose reason otherwise.
 */
using Octopus.Core.Model.AutoDeploy;
using Octopus.Diagnostics;

namespace CalvaDor.Schedules.AutoDeployments.Criteria
{
    public class MachineApplicableToEnvironmentCriteria : AutoDeployCriteria
    {
        public MachineApplicableToEnvironmentCriteria(ILog log) : base(log)
        {
        }

        public override bool MeetsCriteria(AutoDeployMachine autoDeployMachine, AutoDeployItem autoDeployItem)
        {
            var machine = autoDeployMachine.DeploymentTarget;
            var environmentId = autoDeployItem.Key.EnvironmentId;

            if (machine.EnvironmentIds.Contains(environmentId))
                return true;

            LogFailedMatch(autoDeployMachine, autoDeployItem, "the machine does not belong to the environment");
            return false;
        }
    }
}

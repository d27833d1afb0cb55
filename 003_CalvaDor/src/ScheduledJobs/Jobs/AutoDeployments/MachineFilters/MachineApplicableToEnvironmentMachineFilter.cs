/*
 * Filter that passes a machine only when its deployment target lists the key's environment among
 * its environment IDs; otherwise it logs the reason through the base class and returns false.
 */
using System.Collections.Generic;
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Model.Projects.ProjectTrigger;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.ScheduledJobs.Jobs.AutoDeployments.MachineFilters
{
    public class MachineApplicableToEnvironmentMachineFilter : AutoDeployMachineFilter
    {
        public override bool MeetsCriteria(AutoDeployMachine autoDeployMachine, AutoDeployKey key, IReadOnlyList<ProjectTrigger> triggers, ITaskLog taskLog)
        {
            var deploymentTarget = autoDeployMachine.DeploymentTarget;
            var environmentId = key.EnvironmentId;
            // A target can belong to several environments, so the check is membership in the list
            // rather than equality with a single ID.
            if (deploymentTarget.EnvironmentIds.Contains(environmentId))
                return true;

            LogFailedMatch(autoDeployMachine, key, "the machine does not belong to the environment", taskLog);
            return false;
        }
    }
}

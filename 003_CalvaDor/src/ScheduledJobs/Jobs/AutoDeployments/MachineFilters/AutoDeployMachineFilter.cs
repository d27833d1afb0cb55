/*
 * Base for the auto-deploy machine filters: each subclass decides in MeetsCriteria whether one
 * machine qualifies for an auto-deploy key. When a machine does not qualify, the subclass calls
 * LogFailedMatch, which writes one verbose task-log line naming the target, the key and the
 * reason.
 */
using System.Collections.Generic;
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Model.Projects.ProjectTrigger;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.ScheduledJobs.Jobs.AutoDeployments.MachineFilters
{
    public abstract class AutoDeployMachineFilter
    {
        public abstract bool MeetsCriteria(AutoDeployMachine autoDeployMachine, AutoDeployKey autoDeployKey,
            IReadOnlyList<ProjectTrigger> triggers, ITaskLog taskLog);

        protected void LogFailedMatch(AutoDeployMachine autoDeployMachine, AutoDeployKey key, string because, ITaskLog taskLog)
        {
            taskLog.Verbose($"The machine {autoDeployMachine.DeploymentTarget.Name} is not eligible for the auto-deployment of ({key}) because {because}.");
        }
    }
}

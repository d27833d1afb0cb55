/*
 * Decides whether one machine qualifies for an auto-deployment by running a fixed list of filters
 * over it. The machine qualifies only when every filter accepts it. A qualifying machine gets a
 * verbose log line. Any exception thrown by a filter is logged, and the machine counts as not
 * eligible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Model.Projects.ProjectTrigger;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ScheduledJobs.Jobs.AutoDeployments.MachineFilters;

namespace CalvaDor.ScheduledJobs.Jobs.AutoDeployments
{
    public class AutoDeployMachineFilter
    {
        readonly IReadOnlyList<MachineFilters.AutoDeployMachineFilter> filters;

        public AutoDeployMachineFilter(IReadOnlyList<MachineFilters.AutoDeployMachineFilter> filters)
        {
            this.filters = filters;
        }

        public bool MeetsCriteria(AutoDeployMachine autoDeployMachine, AutoDeployKey key, IReadOnlyList<ProjectTrigger> triggers, ITaskLog taskLog)
        {
            try
            {
                // All stops at the first filter that returns false, so later filters are not run
                // for that machine. An empty filter list makes every machine eligible.
                if (filters.All(f => f.MeetsCriteria(autoDeployMachine, key, triggers, taskLog)))
                {
                    taskLog.Verbose($"The machine {autoDeployMachine.DeploymentTarget.Name} is eligible for the auto-deployment of {DeploymentDetails(key)}.");
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                // A throwing filter does not fail the whole run. The message is logged as an
                // error, the stack trace goes to verbose, and the machine is rejected.
                taskLog.Error(ex.Message);
                taskLog.Verbose(ex.StackTrace);
                return false;
            }
        }
        
        private static string DeploymentDetails(AutoDeployKey key)
        {
            // The tenant part appears only when there is a tenant, e.g. "Projects-1,
            // Environments-2" or "Projects-1, Environments-2, Tenants-3".
            return $"{key.ProjectId}, {key.EnvironmentId}{(key.TenantId != null ? $", {key.TenantId}" : "")}";
        }
    }
}

// The health check filter that drops targets which cannot be health checked: written from its callers (the health check queries and TasksModule) and the older HealthCheckTaskController's rule.
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Machines;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck
{
    /// <summary>
    /// In-process targets cannot be health checked, so they are logged and dropped.
    /// </summary>
    public class TargetsNotSupportingHealthCheckFilter : IHealthCheckMachineFilter
    {
        public Task<IEnumerable<Machine>> Filter(ServerTaskId serverTaskId, IEnumerable<Machine> machines, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            var targets = machines.ToList();
            var notSupported = targets.Where(t => t.IsInProcess).ToList();
            if (notSupported.Any())
                taskLog.Verbose("Ignoring targets which don't support health-checks: " + string.Join(", ", notSupported.Select(t => t.Name)));

            return Task.FromResult<IEnumerable<Machine>>(targets.Where(t => !t.IsInProcess).ToList());
        }
    }
}

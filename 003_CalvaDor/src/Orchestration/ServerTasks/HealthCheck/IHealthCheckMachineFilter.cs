using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Machines;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck
{
    public interface IHealthCheckMachineFilter
    {
        /// <summary>
        /// This will filter machines to the appropriate set for health checks.
        /// </summary>
        /// <param name="serverTaskId">The task Id for this execution</param>
        /// <param name="machines">A collection of machines that were loaded from the DB on server startup</param>
        /// <param name="taskLog">A log to write health check information to</param>
        /// <param name="cancellationToken"></param>
        Task<IEnumerable<Machine>> Filter(ServerTaskId serverTaskId, IEnumerable<Machine> machines, ITaskLog taskLog, CancellationToken cancellationToken);
    }
}

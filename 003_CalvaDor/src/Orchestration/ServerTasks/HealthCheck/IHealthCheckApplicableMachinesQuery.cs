using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.ServerTasks.HealthChecks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck
{
    public interface IHealthCheckApplicableMachinesQuery
    {
        /// <summary>
        /// This will fetch all applicable machines for the given task arguments
        /// </summary>
        Task<List<Machine>> Get(ServerTaskId taskId, HealthCheckTaskArguments arguments, ITaskLog taskLog, CancellationToken cancellationToken);
    }
}

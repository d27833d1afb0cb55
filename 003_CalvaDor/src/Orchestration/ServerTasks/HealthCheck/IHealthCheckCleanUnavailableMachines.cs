/*
 * Applies the machine policy's removal handling to one machine, identified by a string id,
 * asynchronously.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck
{
    public interface IHealthCheckCleanUnavailableMachines
    {
        Task ApplyMachinePolicyForRemoval(string machineId, ITaskLog taskLog, CancellationToken cancellationToken);
    }
}

/*
 * Loads the health check scripts for a machine asynchronously, given its execution target details.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Machines;
using CalvaDor.Orchestration.ServerTasks.Deploy;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers
{
    public interface IHealthCheckScriptLoader
    {
        Task<HealthCheckScripts> LoadScripts(Machine machine, ExecutionTargetDetails executionTargetDetails, CancellationToken cancellationToken);
    }
}

/*
 * Combines the check and the update into one asynchronous call per machine, returning a bool.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Machines;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers
{
    public interface ICanUpdateCalamari
    {
        Task<bool> EnsureCalamariIsUpdated(Machine machine, CancellationToken cancellationToken);
    }
}

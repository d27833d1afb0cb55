/*
 * Separates the check for whether an update is due on a machine from performing the update; both
 * methods are asynchronous and return a bool.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Machines;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers
{
    public interface ICalamariUpdater
    {
        Task<bool> ShouldCalamariBeUpdated(Machine machine, CancellationToken cancellationToken);

        Task<bool> UpdateCalamari(Machine machine, CancellationToken cancellationToken);
    }
}

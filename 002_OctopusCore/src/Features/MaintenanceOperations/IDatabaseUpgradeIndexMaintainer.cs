/*
 * Rebuilds database indexes during an upgrade, asynchronously and with cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Features.MaintenanceOperations
{
    public interface IDatabaseUpgradeIndexMaintainer
    {
        Task RebuildIndexes(CancellationToken cancellationToken);
    }
}

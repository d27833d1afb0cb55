/*
 * Processes outstanding SQL index rebuild requests asynchronously, with cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Features.MaintenanceOperations
{
    public interface ISqlIndexRebuildProcessor
    {
        Task ProcessOutstandingIndexRebuildRequests(CancellationToken cancellationToken);
    }
}

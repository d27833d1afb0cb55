/*
 * Resolves a worker pool reference, given as either a name or an ID, to its WorkerPoolId
 * asynchronously.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps
{
    public interface IWorkerPoolByNameOrIdProvider
    {
        Task<WorkerPoolId> GetWorkerPoolIdFromNameOrId(WorkerPoolIdOrName nameOrId, CancellationToken cancellationToken);
    }
}

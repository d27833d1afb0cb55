/*
 * Contract that asynchronously returns the IWorkerLeaser for a worker pool id the caller has
 * already resolved.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace CalvaDor.Orchestration.Workers
{
    public interface IWorkerLeaserService
    {
        Task<IWorkerLeaser> GetLeaserForResolvedPool(WorkerPoolId workerPoolId, CancellationToken cancellationToken);
    }
}

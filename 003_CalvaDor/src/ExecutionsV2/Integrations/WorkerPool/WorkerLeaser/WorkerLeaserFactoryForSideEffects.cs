/*
 * Builds a worker leaser for a pool after checking that the pool exists in the document store. Any
 * exception is caught and reported as a null leaser with an error text, so callers get a tuple
 * instead of a thrown exception.
 */
#nullable enable

namespace CalvaDor.ExecutionsV2.Integrations.WorkerPool.WorkerLeaser;

using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Persistence;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.WorkerPools;
using CalvaDor.Orchestration.Workers;
using Serilog;

public class WorkerLeaserFactoryForSideEffects(
    IWorkerLeaserService workerLeaserService,
    ILogger logger,
    IDocumentStore<Octopus.Core.Model.WorkerPools.WorkerPool, string> workerPoolStore)
{
    public  async Task<(IWorkerLeaser? WorkerLeaser, string? Error)> CreateWorkerLeaser(
        WorkerPoolId workerPoolId,
        ProcessExecutionId processExecutionId,
        CancellationToken cancellationToken)
    {
        try
        {
            // A missing pool is answered with an error tuple without calling the leaser service.
            var workerPool = await workerPoolStore.GetOrNullAsync(workerPoolId.Value, cancellationToken);
            if (workerPool is null)
            {
                return (WorkerLeaser: null, Error: $"Unknown workerPool: {workerPoolId}");
            }
            var workerLeaser = await workerLeaserService.GetLeaserForResolvedPool(workerPoolId, cancellationToken);
            return (WorkerLeaser: workerLeaser, Error: null);
        }
        catch (Exception ex)
        {
            // Exceptions from the store or the leaser service are logged, and the whole exception
            // text goes into the returned error, so callers never see them thrown.
            logger.Error(ex, "Could not find workerPool: {WorkerPoolId} for ProcessExecutionId {ProcessExecutionId}", workerPoolId, processExecutionId);
            return (WorkerLeaser: null, Error: $"Could not find workerPool: {workerPoolId} Error: {ex}");
        }
    }
}

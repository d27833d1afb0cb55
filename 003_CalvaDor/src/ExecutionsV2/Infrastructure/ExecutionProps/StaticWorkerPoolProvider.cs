/*
 * Serves worker pool lookups from one lazily loaded list, so repeated lookups do not reload the
 * pools. Each method awaits the same AsyncLazy and then searches or copies the list in memory.
 */
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Tasks;
using CalvaDor.MessageContracts.Features.WorkerPools;
using CalvaDor.Orchestration.Workers.WorkerPools;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;

public class StaticWorkerPoolProvider : IWorkerPoolProvider, IWorkerPoolsProvider
{
    readonly AsyncLazy<IReadOnlyList<WorkerPool>> workerPools;

    public StaticWorkerPoolProvider(AsyncLazy<IReadOnlyList<WorkerPool>> workerPools)
    {
        this.workerPools = workerPools;
    }

    public async Task<WorkerPool> GetPoolFromWorkerPoolId(WorkerPoolId actionWorkerPoolId, ExecutionsDeploymentTarget inContextOf, CancellationToken cancellationToken)
    {
        var allPools = await workerPools.Value(cancellationToken);
        // Picks which pool id applies given the action's requested pool and the target in context.
        var workerPoolIdToUse = WorkerPoolEnumerableExtensionMethods.ResolveWorkerPoolIdToUse(allPools, actionWorkerPoolId, inContextOf);

        // If the resolved id is not in the list, this throws InvalidOperationException naming the
        // id instead of returning null.
        return allPools.FirstOrDefault(pool => pool.Id == workerPoolIdToUse.Value) ?? throw new InvalidOperationException($"This should not happen! Worker pool {workerPoolIdToUse} not found.");
    }

    public async Task<WorkerPoolId?> GetWorkerPoolIdFromNameOrId(WorkerPoolIdOrName nameOrId, CancellationToken cancellationToken)
    {
        // When several pools match, the first in list order wins. When none match, null is
        // returned.
        var workerPool = (await workerPools.Value(cancellationToken)).FirstOrDefault(wp => wp.IsMatch(nameOrId));

        return workerPool?.Id.ToWorkerPoolId();
    }

    public async Task<List<WorkerPool>> GetAllWorkerPools(CancellationToken cancellationToken)
    {
        // ToList copies the list, so a caller that changes the result does not alter the shared
        // pool list.
        return (await workerPools.Value(cancellationToken)).ToList();
    }
}

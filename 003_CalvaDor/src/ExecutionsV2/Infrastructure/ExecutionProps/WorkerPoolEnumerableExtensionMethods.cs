/*
 * Picks the worker pool for a deployment target. ResolveWorkerPoolIdToUse asks MaybeTargetToPoolId
 * whether the target's endpoint supplies its own default pool. Otherwise it keeps the given pool
 * or falls back to the pool flagged IsDefault.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Model.WorkerPools;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;

public static class WorkerPoolEnumerableExtensionMethods
{
    public static WorkerPoolId? MaybeTargetToPoolId(
        this IEnumerable<WorkerPool> workerPools,
        WorkerPoolId? poolId,
        ExecutionsDeploymentTarget target)
    {
        // Looked up even when poolId is set, so a collection with no default pool throws here.
        var defaultPool = FindDefaultWorkerPool(workerPools);
        // If no pool specified and the target should use a default worker pool
        if ((poolId is null || poolId.Equals(defaultPool.Id.ToWorkerPoolId()))
            && target?.Endpoint.TryGetDefaultWorkerPoolId(out var workerPoolId) == true)
        {
            // An explicit pool equal to the default counts as no choice, so the endpoint's default
            // replaces it.
            return workerPoolId.ToWorkerPoolId();
        }

        return poolId;
    }

    public static WorkerPool FindDefaultWorkerPool(this IEnumerable<WorkerPool> workerPools)
    {
        var workerPool = workerPools.FirstOrDefault(w => w.IsDefault);

        return workerPool ?? throw new ArgumentNullException("No default worker pool found.");
    }

    public static WorkerPoolId ResolveWorkerPoolIdToUse(
        this IEnumerable<WorkerPool> workerPools,
        WorkerPoolId? poolId,
        ExecutionsDeploymentTarget target)
    {
        var poolIdOrDefaultForTarget = workerPools.MaybeTargetToPoolId(poolId, target);
        if (poolIdOrDefaultForTarget != null) return poolIdOrDefaultForTarget;

        // Reached only when poolId was null and the target supplied no pool of its own.
        return workerPools.FindDefaultWorkerPool().Id.ToWorkerPoolId();
    }
}

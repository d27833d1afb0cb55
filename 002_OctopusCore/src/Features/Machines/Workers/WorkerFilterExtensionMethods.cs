/*
 * Provides extension filters that narrow workers by id or by worker pool membership. Each filter
 * named "UnlessEmpty", and the pool-id array filter given null or an empty array, returns the
 * input unchanged rather than nothing. An IQueryable overload keeps the pool test as an
 * expression, so the query provider can apply it.
 */
using Octopus.Core.Model.WorkerPools;
using CalvaDor.MessageContracts.Features.WorkerPools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Octopus.CoreUtilities.Extensions;
using Worker = Octopus.Core.Model.Machines.Workers.Worker;

namespace Octopus.Core.Features.Machines.Workers;

public static class WorkerFilterExtensionMethods
{
    public static IEnumerable<Worker> FilterByWorkersUnlessEmpty(this IEnumerable<Worker> items, IReadOnlyCollection<string> ids)
    {
        // When ids.None() holds, the sequence is returned as is. Otherwise only workers whose Id
        // appears in ids are kept.
        return !ids.None() ? items.Where(i => ids.Contains(i.Id)) : items;
    }

    public static IEnumerable<Worker> FilterByWorkerPoolIds(this IEnumerable<Worker> items, WorkerPoolId[]? workerPoolIds)
    {
        // A null array makes the lifted comparison false, just as length zero does. A worker in
        // pools {P1,P2} filtered by {P2,P3} is kept because the two sets overlap.
        return workerPoolIds?.Length > 0 ? items.Where(w => w.WorkerPoolIds.Overlaps(workerPoolIds)) : items;
    }

    /// <summary>
    /// For an IQueryable this overload is chosen over the IEnumerable one, and the lambda becomes
    /// an expression tree instead of running in memory.
    /// </summary>
    public static IQueryable<Worker> FilterByPool(this IQueryable<Worker> items, WorkerPool pool)
    {
        return items.Where(w => w.WorkerPoolIds.Contains(pool.Id.ToWorkerPoolId()));
    }

    public static IEnumerable<Worker> FilterByPool(this IEnumerable<Worker> items, WorkerPool pool)
    {
        return items.Where(i => i.IsInPool(pool));
    }

    /// <summary>
    /// The pool's Id is converted with ToWorkerPoolId before it is looked up among the worker's
    /// pool ids.
    /// </summary>
    public static bool IsInPool(this Worker worker, WorkerPool pool) => worker.WorkerPoolIds.Contains(pool.Id.ToWorkerPoolId());

    public static IEnumerable<Worker> FilterByPoolsUnlessEmpty(this IEnumerable<Worker> items, IReadOnlyCollection<WorkerPoolId> poolIds)
    {
        // A worker is kept if any one of its pools appears in poolIds.
        return !poolIds.None() ? items.Where(i => i.WorkerPoolIds.Any(x => poolIds.Contains(x))) : items;
    }
}

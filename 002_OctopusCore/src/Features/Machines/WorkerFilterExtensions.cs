/*
 * LINQ filters that narrow workers by explicit IDs or by worker pool membership, where an empty ID
 * or pool list means no filtering. Pool IDs given as strings are converted with ToWorkerPoolId
 * before they are compared with each worker's pool IDs.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.WorkerPools;
using Octopus.Shared.Util;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace Octopus.Core.Features.Machines
{
    public static class WorkerFilterExtensions
    {
        public static IEnumerable<Worker> FilterByWorkersUnlessEmpty(this IEnumerable<Worker> items, IEnumerable<string> ids)
        {
            if (ids.Any())
                items = items.Where(i => ids.Contains(i.Id));
            return items;
        }

        public static IEnumerable<Worker> FilterByWorkerPoolIdCsv(this IEnumerable<Worker> items, string csv)
        {
            var pools = csv.SplitCsv();
            // A worker is kept when it belongs to at least one of the listed pools.
            if (pools.Any())
                items = items.Where(i => i.WorkerPoolIds.Overlaps(pools.Select(p => p.ToWorkerPoolId()!)));
            return items;
        }
        
        public static IEnumerable<Worker> FilterByPool(this IEnumerable<Worker> items, WorkerPool pool)
        {
            // Keeps only workers whose pool IDs include this pool's ID.
            return items.Where(i => i.WorkerPoolIds.Contains(pool.Id.ToWorkerPoolId()!));
        }

        public static IEnumerable<Worker> FilterByPoolsUnlessEmpty(this IEnumerable<Worker> items, IEnumerable<string> poolIds)
        {
            if (poolIds.Any())
                items = items.Where(i => i.WorkerPoolIds.Overlaps(poolIds.Select(p => p.ToWorkerPoolId()!)));
            return items;
        }
    }
}

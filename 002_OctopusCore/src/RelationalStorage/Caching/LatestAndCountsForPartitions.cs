/*
 * Turns per-partition statistics for one model type into one data load per partition. The
 * constructor picks the TModel entry out of a map keyed by model type. ForEachPartition builds
 * each partition's CachedTableStatistics and calls the supplied loader once per partition,
 * collecting the returned row sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model;
using Octopus.Core.Spaces;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.RelationalStorage.Caching;

internal class LatestAndCountsForPartitions<TModel> where TModel : class
{
    private readonly IEnumerable<LatestAndCountForTablePartition> latestAndCountsForSpacePartitions;

    public LatestAndCountsForPartitions(IReadOnlyDictionary<Type, IEnumerable<LatestAndCountForTablePartition>> allLatestAndCounts)
    {
        // A type with no entry gets an empty sequence, so ForEachPartition then returns no results
        // and never calls the loader.
        latestAndCountsForSpacePartitions = allLatestAndCounts.TryGetValue(typeof(TModel), out var latestAndCounts) ? latestAndCounts : Enumerable.Empty<LatestAndCountForTablePartition>();
    }

    public async Task<IEnumerable<IEnumerable<TModel>>> ForEachPartition(Func<CachedTableStatistics,int, SpaceId, CancellationToken, Task<IEnumerable<TModel>>> getDataForPartition, CancellationToken cancellationToken)
    {
        // Each partition is awaited before the next one starts, and the results keep the partition
        // order.
        return await latestAndCountsForSpacePartitions
            .ToAsyncEnumerable()
            .Select(async (latestAndCount, ct) => 
            {
                // Rows without a space id are handled as the system partition.
                var partition = latestAndCount.SpaceId ?? SystemPartition.Key;
                var stats = new CachedTableStatistics(new DataVersion(latestAndCount.Latest), latestAndCount.Count, latestAndCount.Sum);
                return await getDataForPartition(stats, latestAndCount.Count, partition, ct);
            })
            .ToArrayAsync(cancellationToken);
    }
}

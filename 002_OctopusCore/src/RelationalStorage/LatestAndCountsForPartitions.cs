/*
 * Indexes one model type's latest-version and count rows by partition id, taking them from the
 * dictionary LatestAndCountsFetcher builds, and answers lookups for a given space or system
 * partition.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Environments;
using Octopus.Core.Spaces;

namespace Octopus.Core.RelationalStorage
{
    public class LatestAndCountsForPartitions<T> where T : class, ICanBeFullTableCached
    {
        readonly Dictionary<string, LatestAndCountForTablePartition> latestAndCountsForSpacePartitions;

        public LatestAndCountsForPartitions(Dictionary<System.Type, IEnumerable<LatestAndCountForTablePartition>> allLatestAndCounts)
        {
            // Rows with a null PartitionId come from the system partition and are stored under
            // SystemPartition.Key.Value. A type with no rows, or a duplicate partition id, throws
            // here.
            latestAndCountsForSpacePartitions = allLatestAndCounts[typeof(T)]
                .ToDictionary(r => r.PartitionId ?? SystemPartition.Key.Value, r => r);
        }

        public byte[] GetLatestFor(ISpacePartition spacePartition)
        {
            return GetLatestAndCountForPartition(spacePartition).Latest;
        }

        public int GetCountFor(ISpacePartition spacePartition)
        {
            return GetLatestAndCountForPartition(spacePartition).Count;
        }

        LatestAndCountForTablePartition GetLatestAndCountForPartition(ISpacePartition spacePartition)
        {
            // Throws KeyNotFoundException for a partition the query did not cover.
            return latestAndCountsForSpacePartitions[spacePartition.Visit(p => p.Space.Id, _ => SystemPartition.Key.Value)];
        }
    }

    public class LatestAndCountForTablePartition
    {
        public byte[]? Latest { get; set; }
        public int Count { get; set; }
        public string? TableName { get; set; }
        public string? PartitionId { get; set; }
    }
}

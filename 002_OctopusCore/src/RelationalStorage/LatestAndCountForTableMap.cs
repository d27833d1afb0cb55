/*
 * Maps rows of the fetcher's unioned query as a projection, and the four columns match the
 * calculated column names that LatestAndCountsFetcher adds.
 */
using Nevermore.Mapping;

namespace Octopus.Core.RelationalStorage
{
    public class LatestAndCountForTableMap : DocumentMap<LatestAndCountForTablePartition>
    {
        public LatestAndCountForTableMap()
        {
            IsProjection = true;
            Column(x => x.Count);
            Column(x => x.Latest);
            Column(x => x.TableName);
            Column(x => x.PartitionId);
        }
    }
}

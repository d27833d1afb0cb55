/*
 * Extension methods that scope a query executor to partitions. The first four build a
 * SpacePartitionsDefinition and pass it to ForSpaceContext, while IncludeSystemContext widens the
 * executor's current partitions with the system partition.
 */
using System.Linq;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Spaces;

namespace Octopus.Core.RelationalStorage
{
    public static class OctopusQueryExecutorExtensions
    {
        public static IOctopusQueryExecutor ForSpace(this IOctopusQueryExecutor queryExecutor, string spaceId)
        {
            return queryExecutor.ForSpaceContext(SpacePartitionsDefinition.SpecificSpace(spaceId));
        }

        public static IOctopusQueryExecutor ForSpace(this IOctopusQueryExecutor queryExecutor, Space space)
        {
            return queryExecutor.ForSpaceContext(SpacePartitionsDefinition.SpecificSpace(space.Id));
        }

        public static IOctopusQueryExecutor ForSystemContext(this IOctopusQueryExecutor queryExecutor)
        {
            return queryExecutor.ForSpaceContext(SpacePartitionsDefinition.SystemOnly());
        }

        public static IOctopusQueryExecutor ForSpecificSpaceAndSystem(this IOctopusQueryExecutor queryExecutor, string spaceId)
        {
            return queryExecutor.ForSpaceContext(SpacePartitionsDefinition.SpecificSpaceAndSystem(spaceId));
        }

        public static IOctopusQueryExecutor IncludeSystemContext(this IOctopusQueryExecutor queryExecutor)
        {
            var currentSpaceContext = queryExecutor.QueryContext.AllSpacePartitions;

            // Returns the same executor when the system partition is already present, avoiding a
            // duplicate. Otherwise the current partitions plus SystemPartition.Instance go to
            // ForSpacePartitions, so a context of Spaces-1 becomes Spaces-1 and system.
            if (currentSpaceContext.ContainsSystemPartition()) return queryExecutor;

            var newPartitions = currentSpaceContext.All().Concat(new[] { SystemPartition.Instance });
            return queryExecutor.ForSpacePartitions(newPartitions.ToArray());
        }
    }
}

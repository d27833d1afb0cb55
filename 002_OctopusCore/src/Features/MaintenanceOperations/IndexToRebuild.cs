/*
 * Holds one index's definition with its measured fragmentation percentage and page count, and
 * decides from these whether the index needs rebuilding against a configured threshold.
 */
using Octopus.Core.Model.MaintenanceOperations;

namespace Octopus.Core.Features.MaintenanceOperations
{
    public class IndexToRebuild
    {
        public IndexToRebuild(
           IndexDefinition indexDefinition,
           double fragmentationPercentage,
           long pageCount)
        {
            FragmentationPercentage = fragmentationPercentage;
            IndexDefinition = indexDefinition;
            PageCount = pageCount;
        }

        public IndexDefinition IndexDefinition { get; }

        public double FragmentationPercentage { get; }

        public long PageCount { get; }

        /// <summary>
        /// Returns true when fragmentation exceeds the configured threshold, or when the estimated
        /// fragmented pages exceed 1280 and fragmentation is above 30; e.g. 5000 pages at 40% gives
        /// 2000 fragmented pages, so the index qualifies even under a threshold of 50.
        /// </summary>
        public bool ShouldRebuildIndex(IIndexMaintenanceConfiguration indexMaintenanceConfiguration)
        {
            if (FragmentationPercentage > indexMaintenanceConfiguration.MustRebuildFragmentationThreshold)
                return true;

            // MSSQL Recommendation: https://docs.microsoft.com/en-us/sql/relational-databases/indexes/reorganize-and-rebuild-indexes?view=sql-server-2017#index-maintenance-operations:~:text=heavily%20fragmented%3F-,yes,-reorganize%20the%20index
            if (PageCount * FragmentationPercentage / 100d > 1280d && FragmentationPercentage > 30d)
                return true;

            return false;
        }
    }
}

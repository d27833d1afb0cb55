/*
 * Filters the database's rebuildable indexes down to those that need rebuilding, in an online and
 * an offline mode. Each enumeration fetches the full list once from the maintenance queries and
 * applies the fragmentation test to each index. The online mode also looks up each surviving
 * index's id, so that clustered and non-clustered indexes can be included or skipped as the caller
 * asks. Results are streamed lazily, so nothing is queried until the caller starts enumerating.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.SqlMaintenance;
using Octopus.Core.Model.MaintenanceOperations;

namespace Octopus.Core.Features.MaintenanceOperations
{
    public class IndexesToRebuildRepository : IIndexesToRebuildRepository
    {
        /// <summary>
        /// Index id 1 marks the clustered index; ids above it are treated as non-clustered.
        /// </summary>
        internal const int ClusteredIndexId = 1;
        readonly ISqlMaintenanceQueries maintenanceQueries;
        readonly IIndexMaintenanceConfiguration indexMaintenanceConfiguration;

        public IndexesToRebuildRepository(
            ISqlMaintenanceQueries maintenanceQueries,
            IIndexMaintenanceConfiguration indexMaintenanceConfiguration)
        {
            this.maintenanceQueries = maintenanceQueries;
            this.indexMaintenanceConfiguration = indexMaintenanceConfiguration;
        }

        public async IAsyncEnumerable<IndexToRebuild> GetIndexesToRebuildOnline(bool includeClustered, bool includeNonClustered, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            var allRebuildableIndexes = await maintenanceQueries.GetAllRebuildableIndexes(cancellationToken);

            foreach (var indexToRebuild in allRebuildableIndexes)
            {
                if (await ShouldRebuildIndexOnline(indexToRebuild, includeClustered, includeNonClustered, cancellationToken))
                {
                    yield return indexToRebuild;
                }
            }
        }

        /// <summary>
        /// Offline mode applies only the fragmentation test, with no clustered or non-clustered
        /// filtering and no per-index id lookup.
        /// </summary>
        public async IAsyncEnumerable<IndexToRebuild> GetIndexesToRebuildOffline([EnumeratorCancellation] CancellationToken cancellationToken)
        {
            var allRebuildableIndexes = await maintenanceQueries.GetAllRebuildableIndexes(cancellationToken);

            foreach (var indexToRebuild in allRebuildableIndexes)
            {
                if (indexToRebuild.ShouldRebuildIndex(indexMaintenanceConfiguration))
                {
                    yield return indexToRebuild;
                }
            }
        }

        async Task<bool> ShouldRebuildIndexOnline(IndexToRebuild indexToRebuild, bool includeClustered, bool includeNonClustered, CancellationToken cancellationToken)
        {
            if (!indexToRebuild.ShouldRebuildIndex(indexMaintenanceConfiguration))
                return false;

            // The id lookup runs only for indexes that pass the fragmentation test, costing one
            // query per such index.
            var indexId = await maintenanceQueries.GetIndexId(indexToRebuild.IndexDefinition.IndexName, indexToRebuild.IndexDefinition.SchemaName, cancellationToken);

            if (!includeClustered && indexId == ClusteredIndexId)
                return false;

            // An id of 0 or below passes both filters, since neither check matches it.
            if (!includeNonClustered && indexId > ClusteredIndexId)
                return false;

            return true;
        }
    }
}

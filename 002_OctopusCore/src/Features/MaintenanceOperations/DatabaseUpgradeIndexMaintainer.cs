/*
 * Rebuilds, one at a time, every index the repository reports as needing an offline rebuild. Each
 * rebuild runs non-resumable and offline. Each also gets its own timed log operation, nested
 * inside one timed operation for the whole run.
 */
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Infrastructure.SqlMaintenance;
using Octopus.Core.Model.MaintenanceOperations;
using Serilog;

namespace Octopus.Core.Features.MaintenanceOperations;

public class DatabaseUpgradeIndexMaintainer : IDatabaseUpgradeIndexMaintainer
{
    readonly ILogger logger;
    readonly ISqlMaintenanceQueries maintenanceQueries;
    readonly IIndexesToRebuildRepository indexesToRebuildRepository;

    public DatabaseUpgradeIndexMaintainer(ILogger logger,
                                          ISqlMaintenanceQueries maintenanceQueries,
                                          IIndexesToRebuildRepository indexesToRebuildRepository)
    {
        this.logger = logger;
        this.maintenanceQueries = maintenanceQueries;
        this.indexesToRebuildRepository = indexesToRebuildRepository;
    }

    public async Task RebuildIndexes(CancellationToken cancellationToken)
    {
        using var op = logger.BeginTimedOperation("Rebuilding indexes");
        // The indexes are collected into a list first, so the query has finished before any
        // rebuild begins. If the list is empty, the loop is skipped and only the outer operation
        // is completed.
        var indexesToRebuild = await indexesToRebuildRepository
                                   .GetIndexesToRebuildOffline(cancellationToken)
                                   .ToListAsync(cancellationToken);

        foreach (var index in indexesToRebuild)
        {
            using var indexTimedOperation = logger.BeginTimedOperation(
                "Rebuilding index {Index} with Page Count {PageCount} and Fragmentation {Fragmentation:#.##}",
                index.IndexDefinition, index.PageCount, index.FragmentationPercentage);

            await maintenanceQueries.RebuildIndex(index.IndexDefinition, cancellationToken, resumable: false, online: false);
            // This line is reached only if RebuildIndex returns. An exception skips Complete for
            // both this operation and the outer one, and no further indexes are rebuilt.
            indexTimedOperation.Complete();
        }

        op.Complete();
    }
}

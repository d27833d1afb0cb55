/*
 * Handles a request to start database maintenance. It checks that maintenance is enabled and that
 * the server supports online reindexing, then takes the cluster-wide DatabaseMaintenance mutex and
 * refuses if a record is already running. Otherwise it deletes every existing maintenance record
 * and stores a new one listing the indexes detected for online rebuild, returning the new id. The
 * mutex is handed to a disposable collection rather than released here, so it stays held after
 * Handle returns until that collection is disposed.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.MaintenanceOperations.MessageContracts;
using Octopus.Core.Infrastructure.SqlMaintenance;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.MaintenanceOperations;
using Octopus.Core.Persistence;
using Octopus.Core.Threading;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Mediator;
using NodaTime;
using Serilog;

namespace Octopus.Core.Features.MaintenanceOperations;

public class StartDatabaseMaintenanceCommandHandler : IHandleCommand<StartDatabaseMaintenanceCommand, StartDatabaseMaintenanceResponse>
{
    readonly IDocumentStore<DatabaseMaintenance, DatabaseMaintenanceId> databaseMaintenanceStore;
    readonly ISqlServerCapabilitiesQuery sqlServerCapabilities;
    readonly IIndexesToRebuildRepository indexesToRebuildRepository;
    readonly INonThrottledClusterWideMutex clusterWideMutex;
    readonly ILogger logger;
    readonly IClock clock;
    /// <summary>
    /// Receives the acquired mutex, so the lock's lifetime follows this collection rather than the
    /// handler method.
    /// </summary>
    readonly DisposableCollection disposableCollection;
    readonly IIndexMaintenanceConfiguration indexMaintenanceConfiguration;

    public StartDatabaseMaintenanceCommandHandler(IDocumentStore<DatabaseMaintenance, DatabaseMaintenanceId> databaseMaintenanceStore,
                                                  ISqlServerCapabilitiesQuery sqlServerCapabilities,
                                                  IIndexesToRebuildRepository indexesToRebuildRepository,
                                                  INonThrottledClusterWideMutex clusterWideMutex,
                                                  ILogger logger,
                                                  IClock clock,
                                                  DisposableCollection disposableCollection,
                                                  IIndexMaintenanceConfiguration indexMaintenanceConfiguration)
    {
        this.databaseMaintenanceStore = databaseMaintenanceStore;
        this.sqlServerCapabilities = sqlServerCapabilities;
        this.indexesToRebuildRepository = indexesToRebuildRepository;
        this.clusterWideMutex = clusterWideMutex;
        this.logger = logger;
        this.clock = clock;
        this.disposableCollection = disposableCollection;
        this.indexMaintenanceConfiguration = indexMaintenanceConfiguration;
    }

    public async Task<StartDatabaseMaintenanceResponse> Handle(StartDatabaseMaintenanceCommand command, CancellationToken cancellationToken)
    {
        //Start is to kick off database maintenance. The calling code will be retrying the commands again and again in case the server
        //is not up yet, or database maintenance is already in progress.

        if (!indexMaintenanceConfiguration.IsEnabled())
        {
            // This is checked before any database work, so a disabled setup fails without taking
            // the lock.
            throw new DomainException("Database maintenance is not supported.");
        }

        // Online rebuild support is required here, while the processor separately re-reads both
        // online and resumable support on each pass.
        if (!await sqlServerCapabilities.SupportsOnlineReindexing(cancellationToken))
        {
            throw new DomainException("SQL Server does not support online index rebuilding.");
        }

        // Lock here rather than giving any id back until the database maintenance is complete. This way if the server dies before
        // an id is returned we won't create the maintenance.
        // Lock to prevent other server nodes registering being able to start.
        var @lock = await clusterWideMutex.Acquire("DatabaseMaintenance", cancellationToken);
        // Nothing in this method disposes the lock, so a ConflictException below still leaves it
        // in the collection until that collection is disposed.
        disposableCollection.Add(@lock);

        // The check runs under the lock, so two callers starting at once cannot both see no
        // running record and each create one.
        if (await IsCurrentlyRebuildingIndexes(cancellationToken))
        {
            throw new ConflictException("Database maintenance already in progress, not queueing another.");
        }

        // Every previous record is removed whatever its state, so after a successful start only
        // the new record remains.
        await DeletePreviousDatabaseMaintenance(cancellationToken);

        var result = new StartDatabaseMaintenanceResponse(await CreateDatabaseMaintenance(command.IncludeClusteredIndexes, command.IncludeNonClusteredIndexes, cancellationToken));

        return result;
    }

    async Task<bool> IsCurrentlyRebuildingIndexes(CancellationToken cancellationToken)
    {
        // True when any record is Running, regardless of which indexes it covers.
        return await databaseMaintenanceStore.Query()
                                             .Where(x => x.State == DatabaseMaintenanceState.Running)
                                             .AnyAsync(cancellationToken);
    }

    async Task DeletePreviousDatabaseMaintenance(CancellationToken cancellationToken)
    {
        var allRecords = await databaseMaintenanceStore.Query().ToListAsync(cancellationToken);
        foreach (var record in allRecords)
        {
            await databaseMaintenanceStore.Remove(record, cancellationToken);
        }
    }

    /// <summary>
    /// The id is allocated before the record is built. The creation time comes from the injected
    /// clock, and the processor uses it to pick the oldest running record.
    /// </summary>
    async Task<DatabaseMaintenanceId> CreateDatabaseMaintenance(bool includeClusteredIndexes, bool includeNonClusteredIndexes, CancellationToken cancellationToken)
    {
        var indexesToRebuild = await GetIndexesToRebuild(includeClusteredIndexes, includeNonClusteredIndexes, cancellationToken);
        var id = await databaseMaintenanceStore.AllocateId(cancellationToken);
        var databaseMaintenance = new DatabaseMaintenance(id, clock.GetCurrentInstant(), indexesToRebuild);
        await databaseMaintenanceStore.Add(databaseMaintenance, cancellationToken);
        
        return databaseMaintenance.Id;
    }

    async Task<List<IndexRebuild>> GetIndexesToRebuild(bool includeClustered, bool includeNonClustered, CancellationToken cancellationToken)
    {
        // The async sequence is fully materialised before the loop. An empty result still produces
        // a maintenance record, just with no indexes to rebuild.
        var detectedFragmentedIndexes = await indexesToRebuildRepository.GetIndexesToRebuildOnline(includeClustered, includeNonClustered, cancellationToken).ToListAsync(cancellationToken);

        var indexesToRebuild = new List<IndexRebuild>();
        foreach (var indexToRebuild in detectedFragmentedIndexes)
        {
            // Only the definition and fragmentation are kept on the record; the page count is used
            // only for logging.
            var indexRebuild = new IndexRebuild(indexToRebuild.IndexDefinition, indexToRebuild.FragmentationPercentage);
            indexesToRebuild.Add(indexRebuild);

            // The #.## format rounds fragmentation to two places, for example 37.456 is logged as
            // 37.46.
            logger.Information("Queueing rebuild of index {Index} with Page Count {PageCount}, and Fragmentation {Fragmentation:#.##}",
                indexToRebuild.IndexDefinition,
                indexToRebuild.PageCount,
                indexToRebuild.FragmentationPercentage);
        }

        return indexesToRebuild;
    }
}

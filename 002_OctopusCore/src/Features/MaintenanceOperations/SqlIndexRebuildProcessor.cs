/*
 * Rebuilds the indexes listed in the oldest running database maintenance record, one pass per
 * call. A try-acquired cluster-wide mutex lets only one holder run a pass at a time. The record's
 * indexes are then rebuilt in order, and each state change is written under a second mutex after
 * the stored record is re-checked for cancellation. The rebuild runs on a token created for the
 * maintenance id, so a cancellation keyed by that id can stop it mid-index.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Extensions;
using Octopus.Core.Features.MaintenanceOperations.MessageContracts;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Infrastructure.SqlMaintenance;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.MaintenanceOperations;
using Octopus.Core.Model.MaintenanceOperations.Cancellation;
using Octopus.Core.Persistence;
using Octopus.Core.Threading;
using NodaTime;
using Serilog;

namespace Octopus.Core.Features.MaintenanceOperations;

[SuppressMessage("Security", "CWE-89:Improper Neutralization of Special Elements used in an SQL Command ('SQL Injection')",
    Justification = @"The query being executed does not have any user input")]
public class SqlIndexRebuildProcessor : ISqlIndexRebuildProcessor
{
    readonly ISqlMaintenanceQueries maintenanceQueries;
    readonly ISqlServerCapabilitiesQuery sqlServerCapabilities;
    readonly ILogger logger;
    readonly INonThrottledClusterWideMutex clusterWideMutex;
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;
    readonly IClock clock;
    readonly IDatabaseMaintenanceCancellationTokenFactory databaseMaintenanceCancellationTokenFactory;

    public SqlIndexRebuildProcessor(ISqlMaintenanceQueries maintenanceQueries,
        ISqlServerCapabilitiesQuery sqlServerCapabilities,
        ILogger logger,
        INonThrottledClusterWideMutex clusterWideMutex,
        IUnitOfWorkExecutor unitOfWorkExecutor,
        IClock clock,
        IDatabaseMaintenanceCancellationTokenFactory databaseMaintenanceCancellationTokenFactory)
    {
        this.maintenanceQueries = maintenanceQueries;
        this.sqlServerCapabilities = sqlServerCapabilities;
        this.logger = logger;
        this.clusterWideMutex = clusterWideMutex;
        this.clock = clock;
        this.databaseMaintenanceCancellationTokenFactory = databaseMaintenanceCancellationTokenFactory;
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }

    public async Task ProcessOutstandingIndexRebuildRequests(CancellationToken cancellationToken)
    {
        // TryAcquire yields null instead of waiting, so a busy mutex turns this pass into a no-op;
        // the using keeps the mutex held until every index in the record is processed.
        using var mutex = await clusterWideMutex.TryAcquire("SqlRebuildIndexService", cancellationToken: cancellationToken);

        if (mutex == null)
        {
            logger.Verbose("Another process is already running {BackgroundTask}. Nothing to do here.", GetType().FullName);
            return;
        }

        var runningDatabaseMaintenance = await GetRunningDatabaseMaintenance(cancellationToken);
        if (runningDatabaseMaintenance == null)
        {
            return;
        }

        // record the database maintenance operation id so other parts of the system can cancel
        // it if it needs to from other nodes
        using var clusterWideCancellationToken = databaseMaintenanceCancellationTokenFactory.Create(runningDatabaseMaintenance.Id, cancellationToken);
        // This passes on the factory's token rather than the caller's, so a cancel for this
        // maintenance id stops the rebuild; the token source is disposed when the method returns.
        await RebuildIndexes(runningDatabaseMaintenance, clusterWideCancellationToken.CancellationToken);
    }

    /// <summary>
    /// A failure on one index marks it errored and moves on: with three indexes where the second
    /// fails, the first ends completed, the second errored and the third is still attempted.
    /// Cancellation instead aborts the loop and leaves later indexes untouched.
    /// </summary>
    async Task RebuildIndexes(DatabaseMaintenance databaseMaintenance, CancellationToken cancellationToken)
    {
        var indexesToRebuild = databaseMaintenance.IndexesToRebuild();
        logger.Verbose("Detected {Count} indexes to rebuild", indexesToRebuild.Count);

        // Check if SQL Server supports resumable reindexing
        var supportsResumableReindexing = await sqlServerCapabilities.SupportsResumableReindexing(cancellationToken);
        var supportsOnlineReindexing = await sqlServerCapabilities.SupportsOnlineReindexing(cancellationToken);

        logger.Verbose("SQL Server supports resumable reindexing: {SupportsResumableReindexing}, online reindexing: {SupportsOnlineReindexing}",
                       supportsResumableReindexing, supportsOnlineReindexing);

        foreach (var indexDefinition in indexesToRebuild)
        {
            // Complete runs only on success; on an error or a cancellation the operation is
            // disposed without it.
            using var indexTimedOperation = logger.BeginTimedOperation("Rebuilding index {Index}", indexDefinition);

            // UpdateIfNotCancelled signals a stored cancel with OperationCanceledException, so
            // that catch must stay ahead of the general one; otherwise a cancel would be logged as
            // an index error and the loop would continue.
            try
            {
                // change the state to rebuilding
                await UpdateIfNotCancelled(databaseMaintenance.Id, record => record.StartingIndexRebuild(indexDefinition, clock.GetCurrentInstant()), cancellationToken);

                // rebuild the index
                await maintenanceQueries.RebuildIndex(indexDefinition, cancellationToken, supportsResumableReindexing, supportsOnlineReindexing);

                // fetch re-evaluated index fragmentation level
                var fragmentationPercentage = await maintenanceQueries.GetIndexFragmentationLevel(indexDefinition.IndexName, indexDefinition.SchemaName, cancellationToken);

                // change the state to rebuilt and update the index fragmentation level
                await UpdateIfNotCancelled(databaseMaintenance.Id, record => record.CompletedIndexRebuild(indexDefinition, clock.GetCurrentInstant(), fragmentationPercentage), cancellationToken);

                // complete individual builds operation logging
                indexTimedOperation.Complete();
            }
            catch (OperationCanceledException)
            {
                logger.Information("Database maintenance {DatabaseMaintenanceId} has been cancelled while rebuilding index {Index}.", databaseMaintenance.Id, indexDefinition);
                // Rethrowing ends the loop and propagates out through
                // ProcessOutstandingIndexRebuildRequests.
                throw;
            }
            catch (Exception ex)
            {
                // The error update goes through the same cancellation check, so a maintenance
                // cancelled in the meantime throws OperationCanceledException out of this catch
                // instead of recording the error.
                logger.Error(ex, "Failed to rebuild index {0}", indexDefinition);
                // change the state to error
                await UpdateIfNotCancelled(databaseMaintenance.Id, record => record.ErrorIndexRebuild(indexDefinition, clock.GetCurrentInstant()),
                    cancellationToken);
            }
        }
    }

    /// <summary>
    /// Returns the earliest-created record in Running state, or null when there is none.
    /// </summary>
    async Task<DatabaseMaintenance?> GetRunningDatabaseMaintenance(CancellationToken cancellationToken)
    {
        return await unitOfWorkExecutor.Execute<IDocumentStore<DatabaseMaintenance, DatabaseMaintenanceId>, DatabaseMaintenance>(
            async (store, token) =>
                await store.Query()
                    .Where(x => x.State == DatabaseMaintenanceState.Running)
                    .OrderBy(x => x.Created)
                    .FirstOrDefaultAsync(token),
            cancellationToken);
    }

    /// <summary>
    /// The stored-state check, the token check and the read-modify-write all run while the
    /// DatabaseMaintenance mutex is held, the same name the start handler takes, so these steps
    /// cannot interleave with another holder of it.
    /// </summary>
    async Task UpdateIfNotCancelled(DatabaseMaintenanceId databaseMaintenanceId, Action<DatabaseMaintenance> mutationOperation, CancellationToken cancellationToken)
    {
        // Lock to prevent race condition where maintenance is cancelled between retrieval from DB and save. Will update
        // the record if it's just in-memory only without the lock.
        using (await clusterWideMutex.Acquire("DatabaseMaintenance", cancellationToken))
        {
#pragma warning disable CA2016
            // A stored Cancelled state stops the update even when the token has not fired.
            if (await IsCancelled(databaseMaintenanceId, cancellationToken))
            {
                logger.Information("Database maintenance {DatabaseMaintenanceId} has been cancelled. Stopping index rebuilds.", databaseMaintenanceId);
                throw new OperationCanceledException($"Database maintenance {databaseMaintenanceId} has been cancelled. Stopping index rebuilds.");
            }
#pragma warning restore CA2016
            // A fired token also stops the update before anything is written.
            cancellationToken.ThrowIfCancellationRequested();

            await unitOfWorkExecutor.Execute<IDocumentStore<DatabaseMaintenance, DatabaseMaintenanceId>>(
                async (store, token) =>
                {
                    // The record is loaded fresh inside the lock, so the mutation applies to the
                    // current stored record rather than a copy read earlier.
                    var record = await store.GetAsync(databaseMaintenanceId, cancellationToken);
                    mutationOperation.Invoke(record);
                    await store.Update(record, token);
                }, cancellationToken);
        }
    }

    /// <summary>
    /// True only when a record with this id exists and is Cancelled; a missing record yields false.
    /// </summary>
    async Task<bool> IsCancelled(DatabaseMaintenanceId databaseMaintenanceId, CancellationToken cancellationToken)
    {
        return await unitOfWorkExecutor.Execute<IDocumentStore<DatabaseMaintenance, DatabaseMaintenanceId>, bool>(
            async (store, token) => await store.Query().Where(x => x.Id == databaseMaintenanceId && x.State == DatabaseMaintenanceState.Cancelled).AnyAsync(cancellationToken),
            cancellationToken);
    }
}

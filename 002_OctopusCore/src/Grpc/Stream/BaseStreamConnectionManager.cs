/*
 * Keeps the live gRPC stream connections of this process in a concurrent map keyed by connection
 * ID. When the high-availability toggle is on, it also mirrors each connection as a database row
 * tagged with this manager's runtime type name and a per-instance node ID. Adding a connection
 * replaces any earlier one with the same ID, writes or refreshes its row, then starts its message
 * workers; removing one deletes the row and then disposes the connection.
 * RefreshAllConnectionRecords keeps LastSeen current, so ConnectionExistsAnywhere can count rows
 * seen in the last six minutes as live on some node.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Grpc.Core;
using Microsoft.EntityFrameworkCore;
using Octopus.Core.Extensions;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Features.Kubernetes;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Grpc;
using CalvaDor.MessageContracts.Grpc;
using Serilog;

namespace Octopus.Core.Grpc.Stream;

public abstract class BaseStreamConnectionManager<TIncomingMessage, TOutgoingMessage> : IBaseStreamConnectionManager<TIncomingMessage, TOutgoingMessage>
    where TIncomingMessage : IMessage where TOutgoingMessage : IMessage
{
    /// <summary>
    /// Local registry holding at most one connection per ID in this process; the database rows
    /// follow it only when the toggle is on.
    /// </summary>
    protected readonly ConcurrentDictionary<StreamConnectionId, GrpcStreamConnection<TIncomingMessage, TOutgoingMessage>> connectionCache = new();
    protected readonly ISystemScopedUnitOfWorkExecutorProvider unitOfWorkExecutorProvider;
    protected readonly ILogger logger;
    protected readonly GrpcHighAvailabilityFeatureToggle grpcHighAvailabilityFeatureToggle;
    protected readonly TimeProvider timeProvider;
    /// <summary>
    /// New for each manager instance, so ForNode limits every row this instance refreshes or
    /// deletes to its own rows, leaving rows from other nodes or earlier runs alone.
    /// </summary>
    protected readonly Guid transientNodeId;
    public const string AlwaysUseMessageBusEnvVarName = "Octopus__StreamConnectionManager__AlwaysUseMessageBus";


    /// <summary>
    /// Rows older than this are ignored by ConnectionExistsAnywhere; a row last refreshed at 10:00
    /// still counts at 10:05 but not from 10:06, when the cutoff reaches 10:00 and the strict
    /// greater-than fails.
    /// </summary>
    private static readonly TimeSpan StaleConnectionTimeout = TimeSpan.FromMinutes(6);

    protected BaseStreamConnectionManager(
        ILogger logger,
        ISystemScopedUnitOfWorkExecutorProvider unitOfWorkExecutorProvider,
        GrpcHighAvailabilityFeatureToggle grpcHighAvailabilityFeatureToggle,
        TimeProvider timeProvider,
        GrpcConnectionManagerTracker tracker
    )
    {
        this.logger = logger;
        this.unitOfWorkExecutorProvider = unitOfWorkExecutorProvider;
        this.grpcHighAvailabilityFeatureToggle = grpcHighAvailabilityFeatureToggle;
        this.timeProvider = timeProvider;
        transientNodeId = Guid.NewGuid();
        // Registers the manager with the shared tracker so it appears in StreamConnectionManagers.
        tracker.Track(this);
    }

    protected bool AlwaysUseMessageBus
    {
        get
        {
            // True only when the variable holds text that bool.TryParse reads as true, such as
            // "true" or "TRUE"; unset, empty or unparsable values give false, and the variable is
            // read again on every access.
            return bool.TryParse(Environment.GetEnvironmentVariable(AlwaysUseMessageBusEnvVarName), out var alwaysUseMessageBus) && alwaysUseMessageBus;
        }
    }

    protected async Task AddStreamConnection(
        GrpcStreamConnection<TIncomingMessage, TOutgoingMessage> connection,
        CancellationToken cancellationToken
    )
    {
        logger.Debug("Adding connection for {StreamConnectionId}", connection.ConnectionId);
        // An existing connection under the same ID is replaced: it leaves the cache, its row is
        // deleted and it is disposed before the new one is added.
        if (connectionCache.TryGetValue(connection.ConnectionId, out var foundConnection))
        {
            logger.Debug("Removing existing connection {StreamConnectionId}", connection.ConnectionId);
            await RemoveConnection(foundConnection.ConnectionId, cancellationToken);
        }

        // TryAdd can still fail if another caller adds the same ID between the removal above and
        // this line, and that race reaches the client as AlreadyExists.
        if (!connectionCache.TryAdd(
                connection.ConnectionId,
                connection))
        {
            logger.Debug("({StreamConnectionId}) already exists in the cache", connection.ConnectionId);
            throw new RpcException(new Status(
                StatusCode.AlreadyExists,
                "There is an existing connection for this service with the same installation ID")
            );
        }

        if (await grpcHighAvailabilityFeatureToggle.IsEnabled(cancellationToken))
        {
            await CreateOrUpdateConnectionRecord(
                connection,
                cancellationToken);
        }

        // Workers start last, so when messages begin to flow the connection is already in the
        // cache and, with the toggle on, already has a database row.
        connection.StartMessageWorkers();
    }

    public bool ConnectionExists(StreamConnectionId connectionId)
    {
        return connectionCache.ContainsKey(connectionId);
    }

    /// <summary>
    /// Checks the local cache first and asks the database only on a miss with the toggle on; that
    /// query matches rows from any node that have the same ID, this manager's type name and a fresh
    /// LastSeen.
    /// </summary>
    public async Task<bool> ConnectionExistsAnywhere(StreamConnectionId connectionId, CancellationToken cancellationToken)
    {
        if (ConnectionExists(connectionId))
        {
            return true;
        }

        if (!await grpcHighAvailabilityFeatureToggle.IsEnabled(cancellationToken))
        {
            return false;
        }

        // Uses the runtime type's name rather than the base class, so each derived manager matches
        // only its own rows.
        var managerType = GetType().FriendlyName();

        return await unitOfWorkExecutorProvider.GetExecutor().Execute<IOctopusDbContextProvider, bool>(
            async (provider, ct) =>
            {
                var dbContext = await provider.GetAsync(ct);
                return await QueryableExtensionMethods.AnyAsync(dbContext.Set<ActiveGrpcStreamConnection>()
                    .WhereConnectionIdAndType(connectionId, managerType)
                    .Where(c =>
                        c.LastSeen >
                        timeProvider.GetUtcNow().Subtract(StaleConnectionTimeout)
                    ), ct);
            },
            cancellationToken,
            nameof(ConnectionExistsAnywhere));
    }

    public GrpcStreamConnection<TIncomingMessage, TOutgoingMessage> GetConnection(StreamConnectionId connectionId)
    {
        var connection = TryGetConnection(connectionId);
        // Throws instead of returning null; TryGetConnection is the variant that returns null for
        // an unknown ID.
        if (connection == null)
        {
            throw StreamConnectionNotFoundException.ForConnectionId(connectionId);
        }

        return connection;
    }

    public async Task RemoveConnection(StreamConnectionId connectionId, CancellationToken cancellationToken)
    {
        logger.Debug("Removing connection for ID {StreamConnectionId}", connectionId);
        // TryRemove lets just one concurrent caller take the connection, so it is disposed once;
        // an unknown ID is logged and ignored.
        if (!connectionCache.TryRemove(connectionId, out var connection))
        {
            logger.Debug("Failed to remove connection for ID {StreamConnectionId}", connectionId);
            return;
        }

        // The row is deleted with the caller's token before the connection is disposed.
        if (await grpcHighAvailabilityFeatureToggle.IsEnabled(cancellationToken))
        {
            await RemoveConnectionRecord(
                connection,
                cancellationToken);
        }

        logger.Debug("Disposing connection {StreamConnectionId}", connectionId);
        await connection.DisposeAsync();
        logger.Debug("Connection disposed {StreamConnectionId}", connectionId);
    }

    public async Task WaitForConnectionCompletion(StreamConnectionId connectionId, CancellationToken cancellationToken)
    {
        logger.Debug("Waiting for connection completion for ID {StreamConnectionId}", connectionId);
        var connection = TryGetConnection(connectionId);
        if (connection == null)
        {
            logger.Debug("Unable to wait for connection({StreamConnectionId}) to complete, either the connection has already completed or it was never established", connectionId);
            return;
        }

        await connection.WaitForCompletion();
        // Cleanup runs with CancellationToken.None once the stream has completed, so the caller's
        // cancellation cannot stop the entry and its row from being removed.
        await RemoveConnection(connectionId, CancellationToken.None);
    }

    protected GrpcStreamConnection<TIncomingMessage, TOutgoingMessage> TryGetConnection(StreamConnectionId connectionId)
    {
        return connectionCache.GetValueOrDefault(connectionId);
    }

    /// <summary>
    /// Upserts this instance's row. It looks the row up by ID, type name and node ID, adds a new
    /// one with LastSeen set to now if none is found, and otherwise moves LastSeen to now.
    /// </summary>
    private async Task CreateOrUpdateConnectionRecord(GrpcStreamConnection<TIncomingMessage, TOutgoingMessage> connection, CancellationToken cancellationToken)
    {
        await unitOfWorkExecutorProvider.GetExecutor().Execute<IOctopusDbContextProvider>(
            async (provider, ct) =>
            {
                var dbContext = await provider.GetAsync(ct);
                var managerType = GetType().FriendlyName();
                var connectionRecord = await QueryableExtensionMethods.FirstOrDefaultAsync(dbContext.Set<ActiveGrpcStreamConnection>()
                    .WhereConnectionIdAndType(connection.ConnectionId, managerType)
                    .ForNode(transientNodeId), ct);

                if (connectionRecord == null)
                {
                    connectionRecord = CreateActiveGrpcStreamConnection(connection.ConnectionId, managerType);
                    dbContext.Set<ActiveGrpcStreamConnection>().Add(connectionRecord);
                    logger.Debug("Created stream connection record for {StreamConnectionId} {ConnectionType}", connection.ConnectionId, connectionRecord.Type);
                }
                else
                {
                    connectionRecord.LastSeen = timeProvider.GetUtcNow();
                    dbContext.Set<ActiveGrpcStreamConnection>().Update(connectionRecord);
                    logger.Debug("Updated stream connection record for {StreamConnectionId} {ConnectionType}", connection.ConnectionId, connectionRecord.Type);
                }

            },
            cancellationToken,
            nameof(CreateOrUpdateConnectionRecord)
            );
    }

    private async Task RemoveConnectionRecord(GrpcStreamConnection<TIncomingMessage, TOutgoingMessage> connection, CancellationToken cancellationToken)
    {
        var managerType = GetType().FriendlyName();
        // ExecuteDeleteAsync deletes matching rows in the database without loading them and
        // returns how many were removed, which is zero if there was no row.
        var deleted = await unitOfWorkExecutorProvider.GetExecutor().Execute<IOctopusDbContextProvider, int>(
            async (provider, ct) =>
            {
                var dbContext = await provider.GetAsync(ct);
                return await dbContext.Set<ActiveGrpcStreamConnection>()
                    .WhereConnectionIdAndType(connection.ConnectionId, managerType)
                    .ForNode(transientNodeId)
                    .ExecuteDeleteAsync(ct);
            },
            cancellationToken,
            nameof(RemoveConnectionRecord)
        );

        logger.Debug("Deleted {DeleteCount} records for {StreamConnectionId} {ConnectionType}", deleted, connection.ConnectionId, managerType);
    }

    public async Task RefreshAllConnectionRecords(CancellationToken cancellationToken)
    {
        if (!await grpcHighAvailabilityFeatureToggle.IsEnabled(cancellationToken))
        {
            return;
        }

        // Takes a snapshot of the keys, so connections added or removed during the refresh do not
        // change this pass.
        var connectionIds = connectionCache.Keys.ToList();

        if (connectionIds.Count == 0)
        {
            logger.Debug("No connections to refresh for {ManagerType}", GetType().FriendlyName());
            return;
        }

        var managerType = GetType().FriendlyName();
        logger.Debug("Refreshing {Count} connections for {ManagerType}", connectionIds.Count, managerType);

        // A single bulk update sets LastSeen to now on this node's rows for the cached IDs and
        // returns how many rows it changed.
        var updatedCount = await unitOfWorkExecutorProvider.GetExecutor().Execute<IOctopusDbContextProvider, int>(
            async (provider, ct) =>
            {
                var dbContext = await provider.GetAsync(ct);
                return await dbContext.Set<ActiveGrpcStreamConnection>()
                    .Where(x => connectionIds.Contains(x.StreamConnectionId) && x.Type == managerType)
                    .ForNode(transientNodeId)
                    .ExecuteUpdateAsync(setters => setters.SetProperty(a => a.LastSeen, timeProvider.GetUtcNow()), ct);
            },
            cancellationToken,
            nameof(RefreshAllConnectionRecords)
        );
        logger.Debug("Updated {UpdatedCount} connection records for {ManagerType}", updatedCount, managerType);

        // A count lower than the cached IDs means at least one ID has no row for this node. For
        // example, with 3 cached IDs and 2 rows updated, the query below finds the 2 existing IDs
        // and Except leaves 1 to insert.
        if (updatedCount < connectionIds.Count)
        {
            logger.Debug(
                "Expected to update {ExpectedCount} records but only updated {UpdatedCount} for {ManagerType}, upserting missing records",
                connectionIds.Count,
                updatedCount,
                managerType
            );

            await unitOfWorkExecutorProvider.GetExecutor().Execute<IOctopusDbContextProvider>(
                async (provider, ct) =>
                {
                    var dbContext = await provider.GetAsync(ct);
                    var existing = await QueryableExtensionMethods.ToListAsync(dbContext.Set<ActiveGrpcStreamConnection>()
                        .Where(x => connectionIds.Contains(x.StreamConnectionId) && x.Type == managerType)
                        .ForNode(transientNodeId)
                        .Select(x => x.StreamConnectionId), ct);

                    var missing = connectionIds.Except(existing).ToList();

                    foreach (var streamConnectionId in missing)
                    {
                        dbContext.Set<ActiveGrpcStreamConnection>().Add(CreateActiveGrpcStreamConnection(streamConnectionId, managerType));
                    }

                    logger.Information("Inserted {Count} missing connection records for {ManagerType}", missing.Count, managerType);
                },
                cancellationToken,
                nameof(RefreshAllConnectionRecords)
            );
        }
    }

    /// <summary>
    /// Builds a row owned by this instance with a new row ID and LastSeen set from the injected
    /// clock.
    /// </summary>
    private ActiveGrpcStreamConnection CreateActiveGrpcStreamConnection(StreamConnectionId connectionId, string managerType)
    {
        return new ActiveGrpcStreamConnection(
            new ActiveGrpcStreamConnectionId(),
            connectionId,
            transientNodeId,
            managerType,
            timeProvider.GetUtcNow()
        );
    }
}

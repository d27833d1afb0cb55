/*
 * Provides a mutex shared by every node using the same SQL database. It is built from two layers:
 * a node-wide named lock, then a SQL Server application lock taken with sp_getapplock inside a
 * serializable transaction on a dedicated connection. The app lock is owned by the transaction, so
 * it lasts until that transaction is disposed. Acquire waits without limit on both layers.
 * TryAcquire tries each layer once without waiting and returns null when either is held or the
 * call is cancelled. On success a ClusterWideMutexReleaser owns the transaction, connection and
 * node-wide lock and frees them in that order.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Serilog;
using Serilog.Events;

namespace Octopus.Core.Threading;

public class NonThrottledClusterWideMutex : INonThrottledClusterWideMutex
{
    const int MaxNameLength = 255;

    readonly ILogger logger;
    readonly INodeWideNamedMutexProvider nodeWideNamedMutexProvider;
    readonly string connectionString;

    public NonThrottledClusterWideMutex(ILogger logger, INodeWideNamedMutexProvider nodeWideNamedMutexProvider, ISqlConnectionStringProvider connectionStringProvider)
    {
        this.logger = logger;
        this.nodeWideNamedMutexProvider = nodeWideNamedMutexProvider;
        connectionString = connectionStringProvider.GetConnectionStringForRelationalStore();
    }

    public async Task<IDisposable> Acquire(string name, CancellationToken cancellationToken)
    {
        using var op = logger.BeginTimedOperation("Acquiring non-throttled cluster-wide mutex {MutexName}", name)
            .WithWarningDuration(TimeSpan.FromSeconds(1)).WithLogEventLevel(LogEventLevel.Verbose);

        // Taking the node-wide lock first means at most one caller per node holds or waits on a
        // SQL connection for this name at a time. The prefix keeps these names apart from other
        // users of the provider.
        var nodeWideLock = await nodeWideNamedMutexProvider.AcquireAsync($"NonThrottledClusterWideMutex:{name}", cancellationToken);
        SqlConnection? connection = null;
        SqlTransaction? transaction = null;
        try
        {
            connection = new SqlConnection(connectionString);
            await connection.OpenWithRetryAsync(logger, cancellationToken);
            // The transaction must stay open for as long as the lock is held. That is why it and
            // its connection pass to the releaser rather than being disposed here.
            transaction = connection.BeginTransaction(IsolationLevel.Serializable, "NonThrottledClusterWideMutex");

            // Requests to sp_getapplock are not throttled here, so this should never time out
            const int lockTimeout = -1;
            int returnValue = await GetAppLock(name, lockTimeout, connection, transaction, cancellationToken);

            // sp_getapplock reports a granted lock with zero or a positive value. With an
            // unlimited wait, any negative value is treated as a failure.
            if (returnValue < 0)
            {
                logger.Error("SQL command completed but returned an unexpected return value: {ReturnValue}.", returnValue);
                throw new AbandonedMutexException("SQL command completed but returned an unexpected response.");
            }

            var releaser = new ClusterWideMutexReleaser(connection, transaction, nodeWideLock.Dispose, name, logger);
            op.Complete();
            return releaser;
        }
        catch (Exception ex)
        {
            // Cancellation is logged at Debug and anything else at Error; both are rethrown after
            // cleanup.
            if (ex is OperationCanceledException)
            {
                logger.Debug(ex, "Failed to acquire non-throttled cluster-wide mutex because the operation was cancelled.");
            }
            else
            {
                logger.Error(ex, "An unexpected exception was thrown while attempting to acquire a cluster-wide mutex.");
            }

            // Cleanup mirrors the releaser: the transaction goes first, ending any app lock it
            // holds, then the connection, then the node-wide lock so the next local caller can
            // proceed.
            if (transaction != null)
                await transaction.DisposeAsync();
            connection?.Dispose();

            nodeWideLock.Dispose();
            op.Abandon(LogEventLevel.Information, ex);
            throw;
        }
    }

    public async Task<IDisposable?> TryAcquire(string name, CancellationToken cancellationToken)
    {
        using var op = logger.BeginTimedOperation("Trying to acquire non-throttled cluster-wide mutex {MutexName}", name)
            .WithWarningDuration(TimeSpan.FromSeconds(1)).WithLogEventLevel(LogEventLevel.Verbose);
        // TimeSpan.Zero means no waiting: if another caller on this node already holds the name,
        // this returns null without opening any SQL connection.
        var nodeWideLock = await nodeWideNamedMutexProvider.TryAcquireAsync($"NonThrottledClusterWideMutex:{name}", TimeSpan.Zero, cancellationToken);
        if (nodeWideLock == null)
        {
            logger.Verbose("Mutex {Mutex} is already locked", name);
            op.Abandon(LogEventLevel.Verbose);
            return null;
        }

        // releaser stays null on every path except success, and the finally block uses that to
        // decide whether to free the transaction, connection and node-wide lock.
        IDisposable? releaser = null;
        SqlConnection? connection = null;
        SqlTransaction? transaction = null;
        try
        {
#pragma warning disable CA2000
            // On success, ownership of the connection passes to the releaser; otherwise the
            // finally block disposes it.
            connection = new SqlConnection(connectionString);
#pragma warning restore CA2000
            {
                await connection.OpenWithRetryAsync(logger, cancellationToken);
                transaction = connection.BeginTransaction(IsolationLevel.Serializable, "NonThrottledClusterWideMutex");

                const int lockTimeout = 0;
                int returnValue = await GetAppLock(name, lockTimeout, connection, transaction, cancellationToken);

                if (returnValue == -1)
                {
                    /* Check the code here https://github.com/dotnet/SqlClient/blob/1d564e997906c9ae51f01896661eb71220395be5/src/Microsoft.Data.SqlClient/src/Microsoft/Data/SqlClient/InternalEnums.cs#L18
                     When @LockTimeout = 0 SQL returns -1 when cannot acquire a lock. */
                    logger.Verbose("Mutex {Mutex} is already locked", name);
                    op.Abandon(LogEventLevel.Verbose);
                    return null;
                }

                // Other negative values mean failures rather than contention, so they are raised
                // as exceptions.
                if (returnValue < 0)
                {
                    logger.Error("SQL command completed but returned an unexpected return value: {ReturnValue}.", returnValue);
                    throw new AbandonedMutexException("SQL command completed but returned an unexpected response.");
                }

                releaser = new ClusterWideMutexReleaser(connection, transaction, nodeWideLock.Release, name, logger);
                op.Complete();
            }
        }
        catch (OperationCanceledException ex)
        {
            // Unlike Acquire, cancellation here returns null instead of an exception; the finally
            // block still cleans up.
            logger.Debug(ex, "Failed to acquire non-throttled cluster-wide mutex because the operation was cancelled.");
            op.Abandon(LogEventLevel.Debug, ex);
            return null;
        }
        catch (Exception ex)
        {
            logger.Error(ex, "An unexpected exception was thrown while attempting to acquire a cluster-wide mutex.");
            op.Abandon(LogEventLevel.Information, ex);
            throw;
        }
        finally
        {
            if (releaser == null)
            {
                if (transaction != null)
                    await transaction.DisposeAsync();
                connection?.Dispose();
                nodeWideLock.Release();
            }
        }

        return releaser;
    }

    async Task<int> GetAppLock(string name, int lockTimeout, SqlConnection connection, SqlTransaction transaction, CancellationToken cancellationToken)
    {
        // A name over MaxNameLength only produces a warning that shows its first 255 characters;
        // for example, a 300-character name is logged alongside its 255-character prefix.
        if (name.Length > MaxNameLength)
        {
            var truncatedName = new string(name.Take(MaxNameLength).ToArray());
            logger.Warning(
                "The cluster-wide mutex name {MutexName} is longer than {MaxNameLength} and it will be truncated to {TruncatedMutexName}. This means some other processes may lock on the same key, waiting longer than they need to.",
                name, MaxNameLength, truncatedName);
        }

        await using var command = connection.CreateCommand();
        {
            command.Transaction = transaction;
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = "sp_getapplock";

            // Explicitly set timeout to infinite otherwise an exception is thrown when `lockTimeout` is `Timeout.Infinite`.
            command.CommandTimeout = 0;

            command.Parameters.AddWithValue("Resource", name);
            command.Parameters.AddWithValue("LockOwner", "Transaction");
            command.Parameters.AddWithValue("LockMode", "Exclusive");
            // lockTimeout is -1 from Acquire, meaning wait with no limit, or 0 from TryAcquire,
            // meaning fail at once with -1 if the lock is held.
            command.Parameters.AddWithValue("LockTimeout", lockTimeout);
            // sp_getapplock reports its outcome through the procedure return value, which is read
            // from this parameter after execution.
            var returnValue = command.Parameters.Add("ReturnValue", SqlDbType.Int);
            returnValue.Direction = ParameterDirection.ReturnValue;

            try
            {
                await command.ExecuteNonQueryAsync(cancellationToken);
            }
            catch (SqlException ex) when (ex.ErrorCode == -2146232060 && cancellationToken.IsCancellationRequested)
            {
                // A SqlException with this error code while the token is cancelled becomes an
                // OperationCanceledException, so both callers handle it through their cancellation
                // paths.
                throw new OperationCanceledException(ex.Message, ex);
            }

            return (int)returnValue.Value!;
        }
    }

    class ClusterWideMutexReleaser : IDisposable
    {
        readonly SqlConnection connection;
        readonly SqlTransaction transaction;
        readonly Action releaseNodeWideLock;
        readonly string name;
        readonly ILogger logger;

        public ClusterWideMutexReleaser(SqlConnection connection, SqlTransaction transaction, Action releaseNodeWideLock, string name, ILogger logger)
        {
            this.connection = connection;
            this.transaction = transaction;
            this.releaseNodeWideLock = releaseNodeWideLock;
            this.name = name;
            this.logger = logger;
        }

        public void Dispose()
        {
            void Safely(Action action)
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    // We want to release as many resources as we can so ignore exceptions raised from each disposer
                    logger.Error(ex, "Exception thrown while releasing cluster-wide mutex {MutexName}", name);
                }
            }

            // Order matters: disposing the transaction ends it and frees the app lock. Only after
            // the connection is closed is the node-wide lock released for the next local caller.
            Safely(() => transaction.Dispose());
            Safely(() => connection.Dispose());
            Safely(() => releaseNodeWideLock());
            logger.Debug("Released cluster-wide mutex {MutexName}", name);
        }
    }
}

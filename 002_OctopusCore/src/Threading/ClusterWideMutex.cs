/*
 * Provides a mutex shared by every process using the same SQL Server database, built on
 * sp_getapplock with a transaction-owned exclusive lock. Acquire makes a short first attempt, then
 * loops with long attempts until one succeeds or the token is cancelled. Each attempt opens its
 * own connection and serializable transaction. On success both are handed to a releaser that keeps
 * the lock held, and disposing the releaser ends the transaction and closes the connection, which
 * releases the lock. Attempts that fail or throw dispose both straight away.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Threading;
using Nevermore;
using CommandParameterValues = Nevermore.CommandParameterValues;
using Nevermore.Transient;
using Octopus.Core.RelationalStorage;
using log = Octopus.Diagnostics.ILog;
using Log = Octopus.Shared.Diagnostics.Log;

namespace Octopus.Core.Threading
{
    public class ClusterWideMutex : IClusterWideMutex
    {
        /// <summary>
        /// The first attempt waits only this long, so an uncontended lock returns quickly and a
        /// contended one reports the wait message early.
        /// </summary>
        private static readonly TimeSpan InitialAcquisitionAttemptTimeout = TimeSpan.FromSeconds(3);
        /// <summary>
        /// Used both as the lock timeout of each later attempt and as the minimum length of one
        /// loop iteration.
        /// </summary>
        private static readonly TimeSpan WaitBetweenAcquisitionAttempts = TimeSpan.FromSeconds(60);
        private static readonly log Log = Shared.Diagnostics.Log.Octopus();
        private static readonly log SystemLog = Shared.Diagnostics.Log.System();
        private static readonly int MaxNameLength = 255;
        private readonly string connectionString;
        private readonly ISqlCommandFactory sqlCommandFactory = new SqlCommandFactory();

        public ClusterWideMutex(IRawRelationalStore store)
        {
            connectionString = store.ConnectionString;
        }

        public ClusterWideMutex(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public IDisposable Acquire(string name, string waitMessage, CancellationToken cancellationToken)
        {
            SystemLog.Trace("Aquiring cluster-wide mutex " + name);
            if (TryAcquireMutex(name, InitialAcquisitionAttemptTimeout, out var releaser))
                return releaser;

            // Cancellation is checked only between attempts, so an attempt already in progress can
            // keep waiting for its full lock timeout.
            cancellationToken.ThrowIfCancellationRequested();

            LogWaiting(name, waitMessage);
            while (true)
            {
                var stopwatch = Stopwatch.StartNew();

                if (TryAcquireMutex(name, WaitBetweenAcquisitionAttempts, out releaser))
                    return releaser;

                cancellationToken.ThrowIfCancellationRequested();

                LogWaiting(name, waitMessage);

                stopwatch.Stop();
                // Pads the iteration to 60 seconds when an attempt returned early, for example
                // after an exception: an attempt that failed after 5 seconds is followed by a
                // 55-second sleep.
                if (stopwatch.Elapsed < WaitBetweenAcquisitionAttempts)
                    Thread.Sleep(WaitBetweenAcquisitionAttempts - stopwatch.Elapsed);
            }
        }

        private bool TryAcquireMutex(string name, TimeSpan waitTimeout, out IDisposable mutexReleaser)
        {
            var connection = new SqlConnection(connectionString);
            connection.OpenWithRetry();
            SqlTransaction transaction = null;
            mutexReleaser = null;

            try
            {
                transaction = connection.BeginTransaction(IsolationLevel.Serializable);
                // The command timeout is the lock timeout plus 10 seconds, e.g. 3 s gives 13 and
                // 60 s gives 70, so the server-side wait ends before the client command times out.
                var sqlWaitTimeout = (int) waitTimeout.TotalSeconds + 10;
                using (
                    var sqlCommand = (SqlCommand) sqlCommandFactory.CreateCommand(connection, transaction, "sp_getapplock", new CommandParameterValues(), null, sqlWaitTimeout))
                {
                    sqlCommand.Transaction = transaction;
                    sqlCommand.CommandType = CommandType.StoredProcedure;
                    sqlCommand.Parameters.AddWithValue("Resource", name);
                    // LockOwner Transaction ties the lock's lifetime to this transaction, so the
                    // lock is held until the transaction ends.
                    sqlCommand.Parameters.AddWithValue("LockOwner", "Transaction");
                    sqlCommand.Parameters.AddWithValue("LockMode", "Exclusive");
                    sqlCommand.Parameters.AddWithValue("LockTimeout", (int) waitTimeout.TotalMilliseconds);
                    var returnValueParameter = sqlCommand.Parameters.Add("ReturnValue", SqlDbType.Int);
                    returnValueParameter.Direction = ParameterDirection.ReturnValue;

                    sqlCommand.ExecuteNonQueryWithRetry();

                    var returnCode = (int)returnValueParameter.Value;
                    // sp_getapplock returns 0 or 1 when the lock is granted and a negative code on
                    // timeout, cancellation, deadlock or error.
                    if (returnCode >= 0)
                    {
                        SystemLog.Trace("Aquired cluster-wide mutex " + name);
                        // The connection and transaction are not disposed here; the releaser owns
                        // them, and keeping them open is what keeps the lock held.
                        mutexReleaser = new ClusterWideMutexReleaser(connection, transaction, name);
                        return true;
                    }

                    transaction.Dispose();
                    connection.Dispose();

                    return false;
                }
            }
            catch (Exception ex)
            {
                SystemLog.Error(ex, "An exception was thrown while attempting to acquire a cluster-wide mutex.");
                Log.Verbose(ex, "An exception was thrown while attempting to acquire a cluster-wide mutex.");
                // transaction is still null if BeginTransaction threw.
                transaction?.Dispose();
                connection?.Dispose();
                return false;
            }
        }

        void LogWaiting(string name, string waitMessage)
        {
            SystemLog.Verbose("Cluster-wide mutex " + name + " in use, waiting. " + waitMessage);
            if (waitMessage != null)
                Log.Info(waitMessage);
        }

        class ClusterWideMutexReleaser : IDisposable
        {
            private readonly SqlConnection connection;
            private readonly SqlTransaction transaction;
            private readonly string name;

            public ClusterWideMutexReleaser(SqlConnection connection, SqlTransaction transaction, string name)
            {
                this.connection = connection;
                this.transaction = transaction;
                this.name = name;
            }

            public void Dispose()
            {
                // Each disposal runs on its own, so a failure disposing the transaction still lets
                // the connection be disposed, and the exception is logged as a warning rather than
                // thrown.
                void Safely(Action action)
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        SystemLog.Warn(ex, "Exception thrown while disposing cluster-wide mutex " + name);
                    }
                }

                // Disposing the uncommitted transaction rolls it back, which releases the
                // transaction-owned lock.
                Safely(() => transaction.Dispose());
                Safely(() => connection.Dispose());

                SystemLog.Trace("Released cluster-wide mutex " + name);
            }
        }
    }
}

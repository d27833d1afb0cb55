/*
 * Periodically deletes stale message bus cursors, then deletes events that every remaining cursor
 * has already moved past, with only one node doing the work at a time. DoWork tries to take a
 * cluster-wide mutex. If another node holds it, DoWork only resets the poll interval and returns.
 * Otherwise it prunes cursors in one transaction, then hands CleanEvents to the batch retry
 * policy, which retries on SQL command timeouts. Cursors are pruned first so that the minimum
 * sequence number used for event deletion ignores cursors that were just removed.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.BackgroundServices;
using Octopus.Core.Infrastructure.Persistence.RetryPolicies;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Threading;
using Octopus.Core.Util;
using Octopus.Time;
using Serilog;

namespace Octopus.Core.Infrastructure.MessageBus.Transports.SqlServer
{
    public class MessageBusRetentionBackgroundTask : IPeriodicBackgroundService
    {
        static TimeSpan IdleDelay { get; } = TimeSpan.FromSeconds(30);
        /// <summary>
        /// A zero delay makes the next run start straight away after a full batch has been deleted.
        /// </summary>
        static TimeSpan BusyDelay { get; } = TimeSpan.Zero;
        static TimeSpan ErrorDelay { get; } = TimeSpan.FromMilliseconds(500);
        /// <summary>
        /// This starting batch size and ErrorDelay are handed to the batch retry policy, which
        /// calls CleanEvents with a batch size.
        /// </summary>
        const int DefaultEventDeletionBatchSize = 100;

        /// <summary>
        /// Cursors are removed if they have not been updated in this much time.
        /// </summary>
        public static TimeSpan DeleteCursorsOlderThan { get; } = TimeSpan.FromHours(1);
        /// <summary>
        /// Time we give cursors to finish processing before we delete messages
        /// </summary>
        public static TimeSpan TimeForCursorsToFinishProcessingEvents { get; } = TimeSpan.FromSeconds(15);

        readonly IRawRelationalStore store;
        readonly INonThrottledClusterWideMutex clusterWideMutex;
        readonly IBatchRetryPolicy batchRetryPolicy;
        readonly ILogger logger;
        readonly DisposableCollection disposables;
        readonly IClock clock;

        /// <summary>
        /// Starts idle, and is then set by DoWork when the lock is missed and by CleanEvents after
        /// each deletion.
        /// </summary>
        public TimeSpan NextPollInterval { get; private set; } = IdleDelay;

        public MessageBusRetentionBackgroundTask(
            IRawRelationalStore store,
            INonThrottledClusterWideMutex clusterWideMutex,
            IBatchRetryPolicy batchRetryPolicy,
            ILogger logger,
            DisposableCollection disposables,
            IClock clock)
        {
            this.store = store;
            this.clusterWideMutex = clusterWideMutex;
            this.batchRetryPolicy = batchRetryPolicy;
            this.logger = logger;
            this.disposables = disposables;
            this.clock = clock;
        }
        public TimeSpan StartDelay => TimeSpan.FromSeconds(60);
        public async Task DoWork(CancellationToken cancellationToken)
        {
            // Every node uses the same fixed name, so they all compete for one mutex. A null
            // handle means another node holds it.
            var lockHandle = await clusterWideMutex.TryAcquire("MessageBusRetentionBackgroundTask", cancellationToken);
            if (lockHandle == null)
            {
                logger.Verbose("Message bus cleanup is being performed by another node. Exiting.");
                NextPollInterval = IdleDelay;
                return;
            }

            // The handle is not disposed here. Its release is left to the shared disposables
            // collection, so the lock outlives this call.
            disposables.Add(lockHandle);

            logger.Verbose("Removing stale cursors and events.");

            await CleanCursors(cancellationToken);
            // The timeout predicate decides which failures the policy retries. Other exceptions
            // are left to the policy.
            await batchRetryPolicy.Run(
                CleanEvents,
                e => e.IsSqlCommandTimeout(),
                DefaultEventDeletionBatchSize,
                ErrorDelay,
                cancellationToken);
        }

        async Task CleanCursors(CancellationToken cancellationToken)
        {
            using var tx = await store.BeginTransactionAsync("MessageBusRetentionBackgroundTask.CleanCursors", cancellationToken, IsolationLevel.ReadCommitted);

            // We need to ignore cursors modified since the transaction began, so we get all cursors updated before that
            var cursorsJustUpdatedBuffer = clock.GetUtcTime().Subtract(TimeForCursorsToFinishProcessingEvents);

            // The newest modification time among cursors older than the 15-second buffer is used
            // as the reference point, rather than the wall clock.
            const string selectMaxLastModified = "SELECT MAX([LastModified]) FROM [dbo].[MessageBusCursor] WHERE LastModified < @cursorsJustUpdatedBuffer";
            var parameters = new CommandParameterValues { { "cursorsJustUpdatedBuffer", cursorsJustUpdatedBuffer } };
            var maxLastModified = await tx.DbContext.Database.ExecuteScalarAsync<DateTimeOffset?>(selectMaxLastModified, cancellationToken, parameters);
            // When no cursor is older than the buffer, nothing is deleted and the transaction is
            // disposed without being committed.
            if (!maxLastModified.HasValue) return;

            // For example, with a current time of 12:00:00 the buffer is 11:59:45. If the newest
            // cursor before that was modified at 11:59:30, cursors last modified before 10:59:30
            // are deleted.
            var olderThan = maxLastModified.Value.Subtract(DeleteCursorsOlderThan);
            // READPAST skips rows that other transactions have locked instead of waiting for them.
            const string deleteCursorsQuery = "DELETE FROM [dbo].[MessageBusCursor] WITH (READPAST) WHERE LastModified < @lastModified";
            parameters = new CommandParameterValues { { "lastModified", olderThan } };
            var numOfCursorsDeleted = await tx.DbContext.Database.ExecuteNonQueryAsync(deleteCursorsQuery, cancellationToken, parameters);

            await tx.CommitAsync(cancellationToken);

            logger.Verbose("Deleted {CursorsDeletedCount} stale cursors.", numOfCursorsDeleted);
        }

        async Task CleanEvents(int deletionBatchSize, CancellationToken cancellationToken)
        {
            // Deletes at most the given number of events below the lowest sequence number held by
            // any cursor. With no cursors, MIN yields NULL, the comparison is never true, and
            // nothing is deleted.
            const string deleteEventsQuery = "DELETE TOP (@deletionBatchSize) FROM [dbo].[MessageBusEvent] WHERE SequenceNumber < (SELECT MIN(SequenceNumber) FROM [dbo].[MessageBusCursor])";
            using var tx = await store.BeginTransactionAsync("MessageBusRetentionBackgroundTask.CleanEvents", cancellationToken, IsolationLevel.ReadCommitted);

            var parameters = new CommandParameterValues { { "deletionBatchSize", deletionBatchSize } };
            var numOfEventsDeleted = await tx.DbContext.Database.ExecuteNonQueryAsync(deleteEventsQuery, cancellationToken, parameters);

            await tx.CommitAsync(cancellationToken);

            // For example, with a batch of 100, deleting 100 rows gives a zero delay, while
            // deleting 37 gives the 30-second idle delay.
            NextPollInterval =
                // If we deleted the max amount we'll go again straight away, so we can catch up on cleaning up if we have been away for a while
                numOfEventsDeleted == deletionBatchSize ? BusyDelay : IdleDelay;

            logger.Verbose("Deleted {StaleEventsCount} stale events.", numOfEventsDeleted);
        }
    }
}

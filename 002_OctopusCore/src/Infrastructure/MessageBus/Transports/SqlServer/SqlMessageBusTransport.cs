using System.Data;
using System.Diagnostics;
using Microsoft.Data.SqlClient;
using Nito.AsyncEx;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.Hosting;
using Octopus.Core.Infrastructure.Persistence.RetryPolicies;
using Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Persistence.Database.Functions.Relational.Queryable;
using Octopus.Core.RelationalStorage;
using Octopus.Core.ShouldNeverHappen;
using static Octopus.Core.Threading.Barrier;
using Octopus.Core.Util;
using Octopus.Diagnostics.OpenTelemetry;
using Octopus.Time;
using Serilog;
using ActivitySources = Octopus.Diagnostics.OpenTelemetry.ActivitySources;

namespace Octopus.Core.Infrastructure.MessageBus.Transports.SqlServer
{
    public class SqlMessageBusTransport : IMessageBusTransport, IOctopusHostedService
    {
        public const string MaxConcurrentMessagePumpsEnvVarName = "Octopus__MessageBus__MaxConcurrentPumps";
        private const int MaxConcurrentMessagePumpsMaxValue = 1024;
        private const int MaxConcurrentMessagePumpsMinValue = 1;
        private const int MaxConcurrentMessagePumpsDefaultValue = 10;
        private const int LockTimeoutErrorNumber = 1222;

        private readonly IRawRelationalStore store;
        private readonly IIdAllocator idAllocator;
        private readonly IClock clock;
        private readonly ILogger logger;
        private readonly IMessageBusEventCache cache;
        private readonly NewEventsMightExist newEventsMightExistBarrier;
        private readonly NewEventsAreKnownToExist newEventsAreKnownToExistBarrier;
        private readonly IExecutorWithBackoffPolicy executorWithBackoffPolicy;
        private readonly IMessageBusMetricProducer metricProducer;
        private readonly IObserver observer;
        private readonly SemaphoreSlim cursorCreationSemaphore;
        private readonly SemaphoreSlim batchFetchingSemaphore;
        private readonly SemaphoreSlim messagePumpSemaphore;
        private readonly SemaphoreSlim messagePublishSemaphore;
        private readonly ConcurrentBucket<string> cursorsKnownToExist;
        private readonly CancellationTokenSource cancellationTokenSource;
        private readonly object highestKnownSequenceNumberMutex;
        private long highestKnownSequenceNumber;
        private Task highestKnownSequenceNumberWorkerTask;

        public SqlMessageBusTransport(
            IRawRelationalStore store,
            IIdAllocator idAllocator,
            IClock clock,
            ILogger logger,
            IMessageBusEventCache cache,
            NewEventsMightExist newEventsMightExistBarrier,
            NewEventsAreKnownToExist newEventsAreKnownToExistBarrier,
            IExecutorWithBackoffPolicy executorWithBackoffPolicy,
            IMessageBusMetricProducer metricProducer,
            IObserver observer)
        {
            this.store = store;
            this.idAllocator = idAllocator;
            this.clock = clock;
            this.logger = logger;
            this.cache = cache;
            this.newEventsMightExistBarrier = newEventsMightExistBarrier;
            this.newEventsAreKnownToExistBarrier = newEventsAreKnownToExistBarrier;
            this.executorWithBackoffPolicy = executorWithBackoffPolicy;
            this.metricProducer = metricProducer;
            this.observer = observer;
            cursorCreationSemaphore = new(initialCount: 1, maxCount: 1);
            batchFetchingSemaphore = new(initialCount: 1, maxCount: 1);
            messagePublishSemaphore = new(initialCount: 1, maxCount: 1);
            cursorsKnownToExist = new();
            cancellationTokenSource = new();
            highestKnownSequenceNumberMutex = new();

            var maxConcurrentMessagePump = GetMaxConcurrentMessagePumps(Environment.GetEnvironmentVariable(MaxConcurrentMessagePumpsEnvVarName));
            // This caps how many consumer groups can hold a dispatch transaction at once in this
            // instance.
            messagePumpSemaphore = new(maxConcurrentMessagePump, maxConcurrentMessagePump);
        }

        public async Task<IReadOnlyCollection<PublishResult>> Publish(IMessageBusManifest manifest, CancellationToken cancellationToken)
        {
            // Returns early so an empty manifest neither takes the table lock nor calls Max on an
            // empty result.
            if (!manifest.Entries.Any())
            {
                return Array.Empty<PublishResult>();
            }

            PublishResult[] results;
            using (await messagePublishSemaphore.LockAsync(cancellationToken))
            using (var tx = await store.BeginTransactionAsync("SqlMessageBusTransport.Publish", cancellationToken, IsolationLevel.ReadCommitted))
            {
                // We ensure that only a single instance of the transactor can publish at a time as it is required when using the Barrier pattern.
                await tx.DbContext.Database.ExecuteNonQueryAsync("SELECT TOP (1) 1 FROM MessageBusEvent WITH (TABLOCKX)", cancellationToken);

                var messageBusEvents = manifest.Entries
                    .Select(entry => new MessageBusEvent(entry.Event, clock.GetUtcTime(), entry.Metadata))
                    .ToArray();

                await tx.InsertManyAsync(messageBusEvents, cancellationToken);

                await tx.DbContext.SaveChangesAsync(cancellationToken);

                results = messageBusEvents.Select(x => new PublishResult(x.SequenceNumber, x.Payload.GetType())).ToArray();
                if (results.Length == 1)
                {
                    logger.Verbose("Published event {EventType} with sequence number {SequenceNumber}.", results.First().EventType, results.First().SequenceNumber);
                }
                else
                {
                    logger.Verbose("Published {EventCount} events, starting at sequence number {StartingSequenceNumber}", results.Length, results.First().SequenceNumber);
                }

                await tx.CommitAsync(cancellationToken);
            }

            // This runs after the commit, so the highest known sequence number never points at
            // rows other connections cannot yet read. Entries are known to be non-empty here, so
            // Max does not throw.
            var greatestSequenceNumberInBatch = results.Max(r => r.SequenceNumber);
            UpdateHighestKnownSequenceNumber(greatestSequenceNumberInBatch);

            return results;
        }

        public async Task DispatchPendingEventsFor(string consumerGroupId,
            Func<MessageBusEvent, CancellationToken, Task> dispatchAction,
            CancellationToken cancellationToken)
        {
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    var dispatchedCount = 0;
                    var cursorAcquired = false;
                    Task newEventsBarrier;

                    using (Activity? currentActivity = ActivitySources.MessageBus.StartActivity("SqlMessageBusTransport: Dispatch pending events"))
                    {
                        if (currentActivity is not null)
                        {
                            // Clears the Recorded flag so these dispatch loops, which run
                            // constantly, are not sampled into traces. The activity is still
                            // created, so child events can be attached to it.
                            currentActivity.ActivityTraceFlags &= ~ActivityTraceFlags.Recorded;
                        }

                        // This approach to dispatching pending events is best suited for a "work-queue" (mutually exclusive processing of messages - not all consumer groups are created equally).
                        // We do this so the "cursor" table row stays locked for as little time as possible.

                        // We never delete consumer group cursors so if we don't see it now then it doesn't exist and this next call will create one.
                        await EnsureCursorExists(consumerGroupId, cancellationToken);

                        await messagePumpSemaphore.WaitAsync(cancellationToken);

                        currentActivity?.AddEvent(new ActivityEvent("Got Semaphore"));

                        try
                        {
                            // It's important that we set the barrier after calling EnsureCursorExists. Barrier implementation is used
                            // by PerServerCommandRouter which depends on this.
                            // The naming is bit misleading here, but newEventsAreKnownToExistBarrier gets set every time we publish a new event.
                            newEventsBarrier = newEventsAreKnownToExistBarrier.Wait(cancellationToken);

                            using var tx = await store.BeginTransactionAsync("SqlMessageBusTransport.DispatchPendingEventsFor", cancellationToken, IsolationLevel.ReadCommitted);

                            // This acquires a row lock on the cursor.
                            var cursor = await TryGetCursorWithExclusiveLock(consumerGroupId, tx, cancellationToken);
                            if (cursor is not null)
                            {
                                cursorAcquired = true;

                                currentActivity?.AddEvent(new ActivityEvent("Got Cursor"));
                                metricProducer.RecordCursorLag(highestKnownSequenceNumber - cursor.SequenceNumber, consumerGroupId);

                                try
                                {
                                    // The batch limit reuses
                                    // MaxConcurrentMessagePumpsDefaultValue, so at most 10 events
                                    // are dispatched per cursor lock no matter what the
                                    // environment setting is. The same constant decides below
                                    // whether a full batch was reached.
                                    while (dispatchedCount < MaxConcurrentMessagePumpsDefaultValue && !cancellationToken.IsCancellationRequested)
                                    {
                                        cursor.LastModified = clock.GetUtcTime();

                                        var nextEvent = await GetNextEventAfter(cursor.SequenceNumber, tx, cancellationToken);
                                        if (nextEvent is null)
                                        {
                                            break;
                                        }

                                        await dispatchAction(nextEvent, cancellationToken);

                                        dispatchedCount++;
                                        cursor.SequenceNumber = nextEvent.SequenceNumber;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    metricProducer.RecordFailure(consumerGroupId);
                                    logger.Warning(ex, "Failed to dispatch batch for {ConsumerGroupId}", consumerGroupId);
                                    throw;
                                }
                                finally
                                {
                                    // The cursor is saved and committed even when dispatchAction
                                    // threw, so the events already dispatched in this batch are
                                    // not handed out again. The event that failed does not advance
                                    // the cursor and is retried on a later pass.
                                    tx.Update(cursor);
                                    await tx.CommitAsync(cancellationToken);
                                }
                            }
                        }
                        finally
                        {
                            messagePumpSemaphore.Release();
                        }
                    }

                    // cursorAcquired stays false only when the row lock could not be taken under
                    // NoWait. The delay therefore applies only to contention and never to an empty
                    // queue.
                    if (!cursorAcquired)
                    {
                        // The cursor is held elsewhere; back off before trying again.
                        await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
                    }

                    // A full batch was dispatched, so more events may be waiting - loop immediately.
                    if (dispatchedCount == MaxConcurrentMessagePumpsDefaultValue)
                    {
                        continue;
                    }

                    // Waits until a publish or the background refresh raises the highest known
                    // sequence number. Without this wait the loop would poll the cursor table
                    // constantly.
                    await newEventsBarrier;
                }
                catch (Exception ex) when (ex.IsSqlOperationCancelled())
                {
                }
            }
        }

        // When this gets called, we should already have a row lock on the cursor
        // We use this method to increase the batch size of the next() call to do a bulk first load
        // All data returned by this query will be cached locally
        // Consequent next() calls will then be fulfilled via the local cache
        private async Task<MessageBusEvent?> GetNextEventAfter(long cursorSequenceNumber, IRawReadQueryExecutor tx, CancellationToken cancellationToken)
        {
            var nextSequenceNumber = cursorSequenceNumber + 1;

            // If the cursor is pointing at an sequence number greater than the highest known sequence number then
            // there are no more events to be processed.
            if (nextSequenceNumber > highestKnownSequenceNumber)
            {
                return null;
            }

            // Check the cache for the next event. This allows us to skip fetching an entire batch of events when we only
            // have a single event.
            if (cache.TryGet(nextSequenceNumber, out var nextEvent))
            {
                return nextEvent;
            }

            // batchFetchingSemaphore is also taken by the background task that reads
            // MAX(SequenceNumber). As a result, batch loads and that refresh never query at the
            // same time within this instance.
            using var mutex = await batchFetchingSemaphore.LockAsync(cancellationToken);

            // Check the cache again, since we might have waited before we got the lock.
            if (cache.TryGet(nextSequenceNumber, out nextEvent))
            {
                return nextEvent;
            }

            // Fetch a batch of events starting at the next sequence number at the cursor.
            var readBatchSize = cache.CacheSize/3;
            var messageBusEvents = await tx.Query<MessageBusEvent>()
                .AsNoTracking()
                .OrderBy(x => x.SequenceNumber)
                .Where(x => x.SequenceNumber >= nextSequenceNumber)
                .Take(readBatchSize)
                .ToListAsync(cancellationToken);

            // If the database returned events, return the first one and cache the rest.
            if (messageBusEvents.Any())
            {
                // We know this is not null because we just checked 
                nextEvent = messageBusEvents.First();
                var firstSequenceNumber = nextEvent.SequenceNumber; // We have to use seperate variables otherwise Serilog tries to de constructure the MessageBusEvent model
                var lastSequenceNumber = messageBusEvents.Last().SequenceNumber;
                logger.Verbose("Fetched {NumberOfEvents} event(s) from the database. Asked for events >= {RequestedSequenceNumber} with a limit of {ReadBatchSize}. The first sequence number is {FirstSequenceNumber}; the last is {LastSequenceNumber}.",
                    messageBusEvents.Count, 
                    nextSequenceNumber, 
                    readBatchSize,
                    firstSequenceNumber, 
                    lastSequenceNumber);
                
                cache.Store(messageBusEvents.ToArray());
                // A fetch can see events committed by other instances that this process has not
                // yet heard about. Raising the highest known value here releases waiting pumps.
                UpdateHighestKnownSequenceNumber(lastSequenceNumber);

                return nextEvent;
            }

            logger.Verbose("No new events at sequence number {RequestedSequenceNumber} or after available in the database.",
                            nextSequenceNumber);
            return null;
        }

        private async Task<MessageBusCursor?> TryGetCursorWithExclusiveLock(string consumerGroupId, IRawRelationalTransaction tx, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // NoWait is important as we don't want to retry again. We want to wait until the previous command has released the cursor
                var cursor = await tx.Query<MessageBusCursor>().WithTableHints(TableHint.RowLock, TableHint.UpdLock, TableHint.NoWait)
                    .Where(c => c.ConsumerGroupId == consumerGroupId).OrderBy(c => c.Id)
                    .FirstOrDefaultAsync(cancellationToken);

                // This case should not be possible. Cursors are never deleted and
                // EnsureCursorExists ran first, so the known-to-exist entry is dropped before
                // throwing, which lets the next pass recreate the cursor.
                if (cursor == null)
                {
                    // The cursor go removed - invalidate our state
                    cursorsKnownToExist.Remove(consumerGroupId);
                    ThisShouldNeverHappen.Since("2021-10-27").But("a message bus cursor didn't exist");
                    throw new InvalidOperationException($"Cursor for consumer group {consumerGroupId} should be available at this point.");
                }
                else
                {
                    logger.Verbose("Acquired cursor for group {ConsumerGroupId} at sequence number {SequenceNumber}",
                        consumerGroupId,
                        cursor.SequenceNumber);
                    return cursor;
                }
            }
            catch (SqlException ex) when (ex.Number == LockTimeoutErrorNumber)
            {
                return null;
            }
            catch (Exception ex) when (ex.IsSqlCommandTimeout())
            {
                // An underlying lock exists on the cursor.
                // Transaction was aborted and rolled back.
                return null;
            }
        }
        
        private async Task EnsureCursorExists(string consumerGroupId, CancellationToken cancellationToken)
        {
            // Fast path
            if (cursorsKnownToExist.Contains(consumerGroupId))
            {
                return;
            }

            using var mutex = await cursorCreationSemaphore.LockAsync(cancellationToken);

            // Same as fast path - just other thread was slightly faster than our thread
            if (cursorsKnownToExist.Contains(consumerGroupId))
            {
                return;
            }

            using var transaction = await store.BeginTransactionAsync("SqlMessageBusTransport.EnsureCursorExists", cancellationToken, IsolationLevel.ReadCommitted);

            // Fastest path - a cursor already exists in the database - track for future calls.
            if (await transaction.Query<MessageBusCursor>().Where(x => x.ConsumerGroupId == consumerGroupId).AnyAsync(cancellationToken))
            {
                cursorsKnownToExist.Add(consumerGroupId);
            }
            else
            {
                try
                {
                    var id = await idAllocator.AllocateIdAsync<MessageBusCursor, string>(cancellationToken);
                    // Never received events?
                    // Start at the end; hence this could also be a physical node restarted - but has unique DB id
                    var cursor = new MessageBusCursor(id, highestKnownSequenceNumber, consumerGroupId, clock.GetUtcTime());

                    await transaction.InsertAsync(cursor, cancellationToken);
                    await transaction.CommitAsync(cancellationToken);
                }
                catch (UniqueConstraintViolationException)
                {
                    // Database unique constraint saved us - some other thread tried to insert between the time we checked cache
                    // and the database call. Forced cache synchronization as a solution.
                }

                cursorsKnownToExist.Add(consumerGroupId);
            }
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;

            // The worker task doubles as the started flag. A second call throws instead of
            // starting a second refresh loop.
            if (highestKnownSequenceNumberWorkerTask is not null)
                throw new InvalidOperationException($"{nameof(SqlMessageBusTransport)} has already been started. StartAsync should only be called once");

            observer.Start();
            highestKnownSequenceNumberWorkerTask = Task.Run(async () => await HighestKnownSequenceNumberTask(cancellationTokenSource.Token), cancellationToken);
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            await cancellationTokenSource.CancelAsync();
            var aggregator = new ExceptionAggregator();

            // The field is copied to a local so the lambda awaits the task that existed at the
            // time of stopping.
            var highestKnownSequenceNumberWorkerTaskCopy = highestKnownSequenceNumberWorkerTask;
            if (highestKnownSequenceNumberWorkerTaskCopy is not null)
                await aggregator.RunAsync(() => highestKnownSequenceNumberWorkerTaskCopy);

            // The observer is disposed even if the worker task faulted. All failures are thrown
            // together afterwards.
            aggregator.Run(() => observer.Dispose());
            aggregator.ThrowIfAnyExceptionsCaptured();
        }

        private void UpdateHighestKnownSequenceNumber(long sequenceNumber)
        {
            lock (highestKnownSequenceNumberMutex)
            {
                // The value only ever increases. Stale or duplicate updates, such as an empty
                // table reporting 0, return without releasing the barrier.
                if (sequenceNumber <= highestKnownSequenceNumber)
                {
                    return;
                }

                highestKnownSequenceNumber = sequenceNumber;
                // The barrier is released while the mutex is held, so waiters woken here see the
                // updated value.
                newEventsAreKnownToExistBarrier.Release();
                logger.Verbose("Highest known sequence number is {SequenceNumber}.", highestKnownSequenceNumber);
            }
        }

        private async Task HighestKnownSequenceNumberTask(CancellationToken cancellationToken)
        {
            // Do not want this background task to be recorded under an instrumented trace such as Octopus Startup or API
            Activity.Current = null;

            await executorWithBackoffPolicy.ExecuteRepeatedly(async ct =>
            {
                try
                {
                    using (ActivitySources.MessageBus.StartActivity("MessageBus: Update Highest Sequence Number", ActivityKind.Internal))
                        using (await batchFetchingSemaphore.LockAsync(ct))
                        {
                            long? highestKnownSequenceNumberInDatabase;
                            using (var tx = await store.BeginTransactionAsync("SqlMessageBusTransport.HighestKnownSequenceNumberTask", ct, IsolationLevel.ReadCommitted))
                            {
                                highestKnownSequenceNumberInDatabase = await tx.DbContext.Database.ExecuteScalarAsync<long?>("SELECT MAX([SequenceNumber]) FROM [dbo].[MessageBusEvent]", ct);
                            }

                            // A table with no events yields null. Zero keeps the current value,
                            // because lower values are ignored.
                            UpdateHighestKnownSequenceNumber(highestKnownSequenceNumberInDatabase ?? 0);
                        }

                    // Between refreshes this waits for a signal that events may have been
                    // published elsewhere. Cancellation is swallowed so that ExecuteRepeatedly can
                    // end on its own token.
                    await newEventsMightExistBarrier.Wait(ct);
                }
                catch (OperationCanceledException)
                {
                }
            }, "Failed to fetch highest sequence number", cancellationToken);
        }

        // This concurrency level reflects the number of different message pump queries we will end up with.
        // If this number ends up too high it could po the query plan cache so by default it is set to something conservative.
        static int GetMaxConcurrentMessagePumps(string? strValue) =>
            strValue is not null && int.TryParse(strValue, out var value) ?
                value > MaxConcurrentMessagePumpsMaxValue ? MaxConcurrentMessagePumpsMaxValue :
                value < MaxConcurrentMessagePumpsMinValue ? MaxConcurrentMessagePumpsMinValue :
                value
                : MaxConcurrentMessagePumpsDefaultValue;
    }
}

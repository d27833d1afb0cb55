/*
 * Buffers entries for one root correlation id in a concurrent queue and hands them to every log
 * entry processor from a background timer. Append only records the time and enqueues, so callers
 * never wait on processor I/O. Flush drains the queue under a lock and gives each entry to each
 * processor with retries, then flushes the processors if anything was drained. The one-shot timer
 * is re-armed by Flush every 300 ms until disposal. Dispose stops the timer, waits for a running
 * flush, drains once more and disposes the processors.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Octopus.Core.Model.Logging;
using Octopus.Core.Orchestration.Logging.Processing;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.ScheduledJobs.Jobs;
using CalvaDor.ScheduledJobs.Jobs.AutoDeployments;
using CalvaDor.ScheduledJobs.Jobs.Subscriptions;
using Serilog;

namespace CalvaDor.Orchestration.Logging
{
    public class ServerLogWriter : IDisposable, IServerLogWriter
    {
        /// <summary>
        /// disposeSignalled is 0 until Dispose swaps it to 1.
        /// </summary>
        private const int NotSignalled = 0;
        private static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(300);

        /// <summary>
        /// An IOException on entries under these three root ids is logged as a warning rather than
        /// an error.
        /// </summary>
        private static readonly IReadOnlyList<CorrelationId> ScheduledTaskCorrelationIds = [
            ProcessAutoDeploymentsJob.LogCorrelationId,
            QueueProcessRecurringScheduledDeploymentsTasksJob.LogCorrelationId,
            ProcessSubscriptionsJob.LogCorrelationId
            ];
        
        readonly ILogEntryProcessor[] logEntryProcessors;

        readonly ConcurrentQueue<(CorrelationId correlationId, ActivityLogEntry entry)> queue = new ConcurrentQueue<(CorrelationId correlationId, ActivityLogEntry entry)>();
        readonly ILogger logger;

        readonly Timer timer;

        volatile int disposeSignalled;

        public ServerLogWriter(RootCorrelationId rootCorrelationId, ILogEntryProcessor[] logEntryProcessors, ILogger logger)
        {
            RootCorrelationId = rootCorrelationId;
            this.logEntryProcessors = logEntryProcessors;
            this.logger = logger;
            timer = new Timer(_ => SafeFlush(), null, TickInterval, Timeout.InfiniteTimeSpan);
        }

        public RootCorrelationId RootCorrelationId { get; }

        /// <summary>
        /// ServerLogStorage compares this value against its stale cutoff to decide when to evict
        /// the writer.
        /// </summary>
        public DateTimeOffset LastAppended { get; protected set; }

        public virtual void Append(CorrelationId correlationId, ActivityLogEntry entry, DateTimeOffset appendDate)
        {
            LastAppended = appendDate;
            queue.Enqueue((correlationId, entry));
        }

        public void Flush()
        {
            var madeChanges = false;
            // The lock serializes timer ticks, external Flush calls and the final flush in
            // Dispose. Entries therefore reach processors in queue order.
            lock (queue)
            {
                while (queue.TryDequeue(out var item))
                {
                    madeChanges = true;
                    // Every processor receives an entry before the next entry is dequeued; a
                    // failure in one processor does not stop the others.
                    foreach (var processor in logEntryProcessors)
                    {
                        DoSafeAppend(processor, item.correlationId, item.entry);
                    }
                }

                // Processors are flushed only when entries were drained, so an idle tick does no
                // processor I/O.
                if (madeChanges)
                {
                    foreach (var processor in logEntryProcessors)
                    {
                        DoSafeFlush(processor);
                    }
                }
            }

            // Every Flush re-arms the timer, including external calls, which restarts the 300 ms
            // countdown. After disposal the timer is left stopped.
            if (disposeSignalled == NotSignalled) timer.Change(TickInterval, Timeout.InfiniteTimeSpan);
        }

        public void Dispose()
        {
            // Only the first call proceeds; later calls return at once.
            if (Interlocked.Exchange(ref disposeSignalled, 1) != NotSignalled) return;

            using (var resetEvent = new ManualResetEvent(false))
            {
                // This waits for an in-flight tick, so the final flush below cannot interleave
                // with a timer flush.
                timer.Dispose(resetEvent);
                resetEvent.WaitOne();
            }

            // This final drain processes entries appended before disposal, before the processors
            // are disposed.
            SafeFlush();

            foreach (var eventProcessor in logEntryProcessors)
            {
                eventProcessor.Dispose();
            }
        }

        void SafeFlush()
        {
            try
            {
                Flush();
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to flush");
            }
        }

        void DoSafeAppend(ILogEntryProcessor processor, CorrelationId correlationId, ActivityLogEntry entry)
        {
            try
            {
                // A new policy is created per entry and processor, so each one gets its own full
                // set of ten retries.
                var policy = ServerLogStorageRetryPolicy.Create(
                    logger,
                    $"Append log entry to {correlationId}");

                // An exception that isn't retried, or that persists past the tenth retry, lands in
                // the catch. The entry is then skipped for this processor only.
                policy.Execute(() => processor.Process(correlationId, entry));
            }
            catch (Exception ex)
            {
                // This situation occurs when running in HA mode where the old node is going offline while the new node comes online
                // It can happen because the old node does not release the lock on the file until it has completely shutdown
                // This is an edge case where it happens at a certain point during the failover
                var isScheduledTaskLogCorrelationId = false;
                // This is an exact type match, so subclasses of IOException such as
                // FileNotFoundException are logged as errors.
                if (ex.GetType() == typeof(System.IO.IOException))
                {
                    var rootCorrelationId = RootCorrelationId.CreateFromCorrelationId(correlationId);
                
                    if (ScheduledTaskCorrelationIds.Contains(rootCorrelationId))
                        isScheduledTaskLogCorrelationId = true;
                }

                if (isScheduledTaskLogCorrelationId)
                {
                    logger.Warning(ex, "Failed to append the following log entry:\nCorrelationId: {CorrelationId}\nMessage: {Message}\nThis is a known scenario when Octopus is setup for High Availability, where a new leader node becomes available and the old leader node is still maintaining a lock on a scheduled-task log file. When the old leader node releases the lock on the file, this warning will no longer occur.", correlationId, entry.MessageText);
                }
                else
                {
                    logger.Error(ex, "Failed to append the following log entry:\nCorrelationId: {CorrelationId}\nMessage: {Message}", correlationId, entry.MessageText);
                }
            }
        }

        void DoSafeFlush(ILogEntryProcessor processor)
        {
            try
            {
                // Errors are logged per processor, so one failing flush does not prevent the rest
                // from flushing.
                processor.Flush();
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to flush {ProcessorType}", processor.GetType());
            }
        }
    }
}

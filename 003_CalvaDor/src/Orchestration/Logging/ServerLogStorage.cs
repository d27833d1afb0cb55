/*
 * Keeps one cached writer per root correlation id: it is created on the first append and evicted
 * after it stops receiving entries. Append and Evict both take a named lock for the root id. This
 * means a writer is never removed and disposed while an entry is being handed to it. A one-shot
 * timer runs Evict, and Evict re-arms the timer itself, so eviction passes never overlap. Dispose
 * stops the timer, waits for any running Evict, then disposes every cached writer.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Octopus.Core.Model.Logging;
using Octopus.Core.Orchestration.Logging;
using CalvaDor.MessageContracts.Diagnostics;
using Octopus.Time;
using Serilog;

namespace CalvaDor.Orchestration.Logging
{
    public class ServerLogStorage : IServerLogStorage, IDisposable
    {
        static readonly TimeSpan DefaultEvictionInterval = TimeSpan.FromMinutes(1);

        static readonly TimeSpan DefaultTimeSinceLogsHaveGoneStale = TimeSpan.FromMinutes(1);

        readonly TimeSpan evictionInterval;

        readonly TimeSpan timeSinceLogsHaveGoneStale;

        private readonly IServerLogWriterCache serverLogWriterCache;

        readonly IClock clock;
        readonly ILogger logger;

        readonly System.Threading.Timer evictionTimer;

        readonly NamedLocks namedLocks;

        readonly IWriterBuilder writerBuilder;

        private volatile bool isDisposed;

        public ServerLogStorage(IClock clock, ILogger logger, IServerLogWriterCache serverLogWriterCache, NamedLocks namedLocks, IWriterBuilder writerBuilder)
            : this(clock, DefaultEvictionInterval, DefaultTimeSinceLogsHaveGoneStale, logger, serverLogWriterCache, namedLocks, writerBuilder)
        {
        }

        public ServerLogStorage(IClock clock, TimeSpan evictionInterval, TimeSpan timeSinceLogsHaveGoneStale, ILogger logger, IServerLogWriterCache serverLogWriterCache, NamedLocks namedLocks, IWriterBuilder writerBuilder)
        {
            this.clock = clock;
            this.evictionInterval = evictionInterval;
            this.timeSinceLogsHaveGoneStale = timeSinceLogsHaveGoneStale;
            this.logger = logger;
            this.serverLogWriterCache = serverLogWriterCache;
            this.namedLocks = namedLocks;
            this.writerBuilder = writerBuilder;

            // The period is infinite, so the timer fires once. Evict re-arms it in its finally
            // block, which starts each wait only after the previous pass ends.
            evictionTimer = new System.Threading.Timer(Evict, null, evictionInterval, System.Threading.Timeout.InfiniteTimeSpan);
        }

        public virtual void Append(CorrelationId correlationId, ActivityLogEntry entry)
        {
            // This is a cheap early exit. The same check is repeated inside the lock because
            // Dispose may set the flag between the two.
            if (isDisposed)
            {
                return;
            }

            var rootCorrelationId = RootCorrelationId.CreateFromCorrelationId(correlationId);

            try
            {
                using (namedLocks.LockFor(rootCorrelationId.Value))
                {
                    if (isDisposed)
                    {
                        return;
                    }

                    // The writer is built on the first entry for a root id. Evict takes the same
                    // named lock, so a writer removed by eviction is replaced here by a new one on
                    // the next append.
                    var writer = serverLogWriterCache.GetOrAdd(rootCorrelationId, writerBuilder.BuildWriter);
                    // The local time stamped here becomes the writer's LastAppended value, which
                    // Evict compares against staleDate.
                    writer.Append(correlationId, entry, clock.GetLocalTime());
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, so a logging problem never propagates into
                // the code that produced the entry.
                logger.Fatal(ex, "Exception appending to log with correlationId {CorrelationId}", correlationId);
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }
            }
        }

        internal void Evict(object _)
        {
            try
            {
                // Example: at 12:05:00 with a one-minute staleness, staleDate is 12:04:00. A
                // writer last appended at 12:03:30 is evicted, while one appended at 12:04:30 is
                // kept.
                var staleDate = clock.GetLocalTime().Subtract(timeSinceLogsHaveGoneStale);

                // The stale writers are snapshotted with ToArray before any lock is taken, so the
                // cache can change during the loop without disturbing the enumeration.
                foreach (var writer in serverLogWriterCache.Values.Where(writer => writer.LastAppended < staleDate).ToArray())
                {
                    using (namedLocks.LockFor(writer.RootCorrelationId.Value))
                    {
                        // Ensure we still have the writer, and that it is still stale
                        if (writer.LastAppended >= staleDate)
                        {
                            continue;
                        }

                        // If the entry is already gone from the cache, there is nothing to
                        // dispose.
                        if (!serverLogWriterCache.TryRemove(writer.RootCorrelationId, out var existing))
                        {
                            continue;
                        }

                        // The writer is disposed while still holding the lock, so the next Append
                        // for this id waits and then builds a new writer.
                        SafeDisposeWriter(existing!);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to evict a writer");
            }
            finally
            {
                // The timer is re-armed even after a failed pass, but not once Dispose has begun.
                if (!isDisposed)
                {
                    evictionTimer.Change(evictionInterval, System.Threading.Timeout.InfiniteTimeSpan);
                }
            }
        }

        private void SafeDisposeWriter(IServerLogWriter writer)
        {
            try
            {
                writer.Dispose();
            }
            catch (Exception e)
            {
                logger.Warning(e,
                    $"The log file writer for {{RootCorrelationId}} failed to dispose. Not all log entries may have been written to to the file. This usually indicates a network or disk problem on the network.",
                    writer.RootCorrelationId);
            }
        }

        /// <summary>
        /// This does not take the named lock. It only flushes a writer that is currently cached,
        /// and does nothing when none exists.
        /// </summary>
        public void Flush(CorrelationId correlationId)
        {
            var rootCorrelationId = RootCorrelationId.CreateFromCorrelationId(correlationId);

            if (serverLogWriterCache.TryGetValue(rootCorrelationId, out var writer))
            {
                writer.Flush();
            }
        }

        public void Dispose()
        {
            // The flag is set first so that new appends and eviction re-arming stop before
            // teardown begins.
            isDisposed = true;

            using (var resetEvent = new ManualResetEvent(false))
            {
                // Timer.Dispose(WaitHandle) signals only after queued callbacks finish, so WaitOne
                // blocks until a running Evict completes.
                evictionTimer.Dispose(resetEvent);
                resetEvent.WaitOne();
            }

            // The writers are disposed but left in the cache.
            lock (serverLogWriterCache)
            {
                foreach (var writer in serverLogWriterCache.Values)
                {
                    SafeDisposeWriter(writer);
                }
            }
        }
    }
}

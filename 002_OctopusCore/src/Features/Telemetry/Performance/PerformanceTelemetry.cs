using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using NodaTime;
using Octopus.Core.Configuration;
using Octopus.Core.Threading;
using Octopus.Diagnostics.OpenTelemetry;
using Octopus.Shared.Util;
using Serilog;

namespace Octopus.Core.Features.Telemetry.Performance
{
    /// <summary>
    /// Queues measurements in memory and folds them into one JSON file per day on a timer, under a
    /// cluster-wide mutex so nodes sharing the telemetry directory do not overwrite each other's
    /// aggregates.
    /// </summary>
    public class PerformanceTelemetry : IPerformanceTelemetry
    {
        public const string FilenameTemplate = "OctopusTelemetry_{0}.json";
        /// <summary>
        /// Cleanup keeps today plus this many previous days, so six files in all;
        /// GetCompletedTelemetry looks back this many days.
        /// </summary>
        public const int MaxNumberOfDaysToKeep = 5;
        private readonly ILogger logger;
        private readonly IOctopusFileSystem fileSystem;
        private readonly Lazy<IThrottledClusterWideMutex> throttledClusterWideMutex;
        private readonly Lazy<IOctopusPaths> octopusPaths;
        private readonly ZonedClock clock;
        private readonly TimeSpan flushInterval;
        private readonly int alwaysFlushIfQueueIsGreaterThan;
        private Timer? timer;
        private bool isDisposing;
        private int ticksSinceLastFlush;
        private bool flushLoopWasStarted;

        public PerformanceTelemetry(
            ILogger logger,
            IOctopusFileSystem fileSystem,
            Lazy<IThrottledClusterWideMutex> throttledClusterWideMutex,
            Lazy<IOctopusPaths> octopusPaths,
            ZonedClock clock
        ) : this(logger, fileSystem, throttledClusterWideMutex, octopusPaths, clock, TimeSpan.FromMinutes(1), 1000)
        {
        }

        private readonly ConcurrentQueue<PerformanceTelemetryRecord> queue = new ConcurrentQueue<PerformanceTelemetryRecord>();
        public AutoResetEvent Flushed { get; } = new(false);


        protected PerformanceTelemetry(
            ILogger logger,
            IOctopusFileSystem fileSystem,
            Lazy<IThrottledClusterWideMutex> throttledClusterWideMutex,
            Lazy<IOctopusPaths> octopusPaths,
            ZonedClock clock,
            TimeSpan flushInterval,
            int alwaysFlushIfQueueIsGreaterThan)
        {
            this.logger = logger;
            this.flushInterval = flushInterval;
            this.alwaysFlushIfQueueIsGreaterThan = alwaysFlushIfQueueIsGreaterThan;
            this.fileSystem = fileSystem;
            this.throttledClusterWideMutex = throttledClusterWideMutex;
            this.octopusPaths = octopusPaths;
            this.clock = clock;
        }

        private LocalDate Today => clock.GetCurrentDate();

        public void RecordWebRequest(string route, string method, int statusCode, long duration)
        {
            queue.Enqueue(new PerformanceTelemetryRecord(
                Today,
                null,
                duration,
                "WebRequest",
                new PerformanceTelemetryDimensions(new Dictionary<string, string>
                {
                    { "Route", route },
                    { "Method", method },
                    { "Status", statusCode.ToString() },
                })
            ));
        }

        public void RecordTransaction(string transactionName, long duration)
        {
            queue.Enqueue(new PerformanceTelemetryRecord(
                Today,
                null,
                duration,
                "TransactionDuration",
                new PerformanceTelemetryDimensions(new Dictionary<string, string>
                {
                    { "Transaction", transactionName },
                })
            ));
        }

        public void RecordEventsMigrated(in TimeSpan time, in int numberOfEventsConverted, in int numberOfEventsThatFailedToConvert)
        {
            queue.Enqueue(new PerformanceTelemetryRecord(
                Today,
                numberOfEventsConverted,
                (long)time.TotalMilliseconds,
                "EventMigration",
                new PerformanceTelemetryDimensions(new Dictionary<string, string>
                {
                    { "Measure", "Conversion" },
                })
            ));

            if (numberOfEventsThatFailedToConvert > 0)
            {
                queue.Enqueue(new PerformanceTelemetryRecord(
                    Today,
                    numberOfEventsThatFailedToConvert,
                    null,
                    "EventMigration",
                    new PerformanceTelemetryDimensions(new Dictionary<string, string>
                    {
                        { "Measure", "ConversionFailure" },
                    })
                ));
            }
        }

        public void RecordBackgroundJob(string jobName, bool wasSuccessful, long duration)
        {
            queue.Enqueue(new PerformanceTelemetryRecord(
                Today,
                null,
                duration,
                "BackgroundJob",
                new PerformanceTelemetryDimensions(new Dictionary<string, string>
                {
                    { "Name", jobName },
                    { "Success", wasSuccessful.ToString() },
                })
            ));
        }

        public void RecordPortalOperation(string source, string operation, bool resultsDiscarded, bool? isVersionControlled, long duration)
        {
            var dimensions = new Dictionary<string, string>
            {
                { "Source", source },
                { "Operation", operation },
                { "ResultsDiscarded", resultsDiscarded.ToString().ToLower() },
            };

            if (isVersionControlled != null)
            {
                dimensions["IsVersionControlled"] = isVersionControlled.Value.ToString().ToLower();
            }

            queue.Enqueue(new PerformanceTelemetryRecord(
                Today,
                null,
                duration,
                "PortalOperation",
                new PerformanceTelemetryDimensions(dimensions)
            ));
        }

        public void Record(string category, PerformanceTelemetryDimensions dimensions)
        {
            var record = new PerformanceTelemetryRecord(
                Today,
                1,
                null,
                category,
                dimensions
            );
            queue.Enqueue(record);
        }

        public void StartFlushLoop()
        {
            using var _ = ActivitySources.Default.StartActivity("PerformanceTelemetry.StartFlushLoop");

            flushLoopWasStarted = true;

            //You may ask why we don't lazy load items in the SafeFlush method, and instead force them in immediately
            //The issue is it was taking a lot of CPU when we had just shutdown the cluster, otherwise there are no issues
            //Forcing the access immediately appears to solve this issue
            // ReSharper disable once UnusedVariable
            var temp = throttledClusterWideMutex.Value;
            // ReSharper disable once UnusedVariable
            var temp2 = octopusPaths.Value;

            // One-shot timer: it fires once after flushInterval and SafeFlush re-arms it in its
            // finally block, so a slow flush never overlaps the next tick.
            timer = new Timer(_ => { SafeFlush(); }, null, flushInterval, Timeout.InfiniteTimeSpan);
        }

        private void SafeFlush()
        {
            void FlushUnderLock()
            {
                var fileStreams = new Dictionary<LocalDate, PerformanceAggregatedTelemetry>();
                try
                {
                    // Records are grouped by their own date, so a queue spanning midnight updates
                    // two files; each file is read once per flush and merged before writing.
                    while (queue.TryDequeue(out var telemetry))
                    {
                        if (!fileStreams.TryGetValue(telemetry.Date, out var aggregatedTelemetry))
                        {
                            aggregatedTelemetry = ReadAggregatedFile(telemetry.Date);
                            fileStreams[telemetry.Date] = aggregatedTelemetry;
                        }

                        aggregatedTelemetry.Add(telemetry);
                    }

                    foreach (var (date, telemetry) in fileStreams)
                    {
                        // The whole day's aggregate is rewritten; this is only consistent because
                        // the read, merge and write all happen inside the cluster-wide mutex.
                        fileSystem.OverwriteFile(GetFilePath(date), JsonConvert.SerializeObject(telemetry));
                    }
                }
                catch (Exception ex)
                {
                    logger.Warning(ex, "Unable to flush telemetry");
                }
            }

            //SafeFlush is started immediately on a TP thread in StartFlushLoop in case its before the cluster was 
            //started dont attempt to actually do anything as the Static Configuration wont be set. Once a flush loop
            //has been started it's always safe as we are waiting for the values to return.
            if (!flushLoopWasStarted)
            {
                return;
            }

            // Clears the ambient activity so the flush span does not become a child of whatever
            // started the timer.
            Activity.Current = null;

            using var flushFromClusterWideTimerActivity = ActivitySources.Default.StartActivity("PerformanceTelemetry.SafeFlush");
            try
            {
                //The cluster could be shuttingDown at any time and any state (mutex disposed, pathsFactory disposed etc)
                //disposing still forces a flush if anything is queued. Use the isCreated flags to ensure we dont trigger
                //setting values here (we want to ensure we dont block the shutdown of the cluster, loosing some telemetry for
                //a very quick shut down at the end is ok).
                if (isDisposing)
                {
                    // During disposal the lazies are never forced, so a node shutting down before
                    // they were created skips the final flush rather than blocking on
                    // configuration.
                    if (!throttledClusterWideMutex.IsValueCreated)
                    {
                        return;
                    }

                    if (!octopusPaths.IsValueCreated)
                    {
                        return;
                    }
                }

                //Even if the values ARE created, we cant forget the right circumstances still required to load configuration.
                if (!octopusPaths.Value.CanLoadConfiguration()) return;

                // With the default one-minute interval, a flush happens about every 10 ticks (ten
                // minutes), sooner if more than alwaysFlushIfQueueIsGreaterThan records are
                // queued, and always on dispose.
                ticksSinceLastFlush++;

                if (isDisposing || ticksSinceLastFlush >= 10 || queue.Count > alwaysFlushIfQueueIsGreaterThan)
                {
                    ticksSinceLastFlush = 0;

                    using (throttledClusterWideMutex.Value.Acquire("WriteTelemetry", "Waiting to flush telemetry", CancellationToken.None))
                    {
                        FlushUnderLock();
                    }

                    // Signals waiters only after an actual flush attempt, not on ticks that
                    // skipped it.
                    Flushed.Set();
                }
            }
            catch (Exception ex)
            {
                logger.Warning(ex, "Error occurred preparing to flush");
            }
            finally
            {
                try
                {
                    // Re-arms the one-shot timer; after Dispose sets timer to null this does
                    // nothing, which ends the loop.
                    timer?.Change(flushInterval, Timeout.InfiniteTimeSpan);
                }
                catch (Exception changeTimerException)
                {
                    logger.Warning(changeTimerException, "Calling timer change has failed and caused processing telemetry to stop.");
                }
            }
        }

        private PerformanceAggregatedTelemetry ReadAggregatedFile(LocalDate date)
        {
            var path = GetFilePath(date);
            if (!fileSystem.FileExists(path))
            {
                return new PerformanceAggregatedTelemetry(date);
            }

            // A file that deserializes to null is treated as empty for that date instead of
            // failing the flush.
            return JsonConvert.DeserializeObject<PerformanceAggregatedTelemetry>(fileSystem.ReadAllText(path)) ?? new PerformanceAggregatedTelemetry(date);
        }

        public void DeleteTelemetry(LocalDate telemetryDate)
        {
            // Today's file is still being written by the flush loop, so only earlier days may be
            // deleted.
            if (telemetryDate >= Today)
                throw new Exception("Cannot delete Telemetry for the current day (or the future)");

            fileSystem.DeleteFile(GetFilePath(telemetryDate));
        }

        public IImmutableList<(LocalDate, PerformanceAggregatedTelemetry)> GetCompletedTelemetry()
        {
            // There are a few rules to obey when choosing which telemetry to send
            // - We never send today (as it's incomplete)
            // - We don't send yesterday early in the morning since it's under active development
            // - We impose a 5 day limit, overtime if the server is unable to reconnect for x days (right now we don't expect this scenario to be necessary to cover)
            var zoned = clock.GetCurrentInstant().InUtc();
            // Yields days 1..5 back, or 2..6 back during 00:00–00:04 UTC, giving the previous
            // day's last flushes time to land. Days without data are dropped.
            return Enumerable.Range(zoned is { Hour: 0, Minute: < 5 } ? 2 : 1, MaxNumberOfDaysToKeep)
                .Select(n => (n, Today.Minus(Period.FromDays(n))))
                .Select(a => (a, telemetry: ReadAggregatedFile(a.Item2)))
                .Where(a => a.telemetry.HasData())
                .Select(a => (a.Item1.Item2, a.telemetry))
                .ToImmutableList();
        }

        public void Cleanup()
        {
            //If the configuration/config file (such as HomeConfiguration) directory can't be loaded, then exit
            //This is not an error per se, it just means we aren't ready to take a dependency on settings yet
            if (!octopusPaths.Value.CanLoadConfiguration()) return;

            // Offsets 0..5 give today plus the five retained days; any other matching file in the
            // directory is deleted.
            var filesToKeep = Enumerable.Range(0, MaxNumberOfDaysToKeep + 1)
                .Select(d => Today.Minus(Period.FromDays(d)))
                .Select(GetFilePath)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Turns the template into "OctopusTelemetry_*.*" so files with any extension are
            // matched, not just .json.
            var telemetryFileName = Path.ChangeExtension(string.Format(FilenameTemplate, "*"), ".*");
            var files = fileSystem.EnumerateFiles(GetTelemetryDirectory(), telemetryFileName);
            foreach (var file in files)
            {
                if (!filesToKeep.Contains(file))
                {
                    fileSystem.DeleteFile(file);
                }
            }
        }

        private string GetFilePath(LocalDate date)
        {
            // Invariant-style yyyyMMdd keeps file names sortable and culture independent, e.g.
            // 2024-03-07 becomes OctopusTelemetry_20240307.json.
            var filename = string.Format(FilenameTemplate, date.ToString("yyyyMMdd", null));
            return Path.Combine(GetTelemetryDirectory(), filename);
        }

        private string GetTelemetryDirectory()
        {
            var telemetryDirectory = octopusPaths.Value.TelemetryDirectory;
            fileSystem.EnsureDirectoryExists(telemetryDirectory);
            return telemetryDirectory;
        }

        public void Dispose()
        {
            // Set before the timer is stopped so the final SafeFlush takes the disposal path.
            isDisposing = true;
            var current = timer;
            timer = null;
            //Take the handle of the timer callback, set isDisposing
            if (current != null)
            {
                using var handle = new ManualResetEvent(false);
                // Dispose(WaitHandle) signals once any running callback has finished, so the final
                // flush below never runs concurrently with a timer flush.
                current.Dispose(handle);
                handle.WaitOne();
            }

            SafeFlush();
        }

        void IPerformanceTelemetry.RecordEventsMigrated(in TimeSpan time, in int numberOfEventsConverted, in int numberOfEventsThatFailedToConvert) =>
            RecordEventsMigrated(time, numberOfEventsConverted, numberOfEventsThatFailedToConvert);
    }
}

/*
 * Moves old events out of the database in batches. Events older than the retention window are
 * fetched, written into per-day export files that are gzipped, and then their rows are deleted.
 * ExportBatch runs these steps in that order, so rows are deleted only after their export
 * completed without throwing. One event more than the batch size is fetched so the writer can tell
 * whether another batch is needed. Deletion runs in chunks that shrink after SQL command timeouts.
 */
using System.Diagnostics;
using Octopus.Core.Configuration;
using Octopus.Time;
using Polly;
using Serilog;

namespace Octopus.Core.EventRetention
{
    public class EventRetention : IEventRetention
    {
        readonly IEventRetentionConfigurationStore configurationStore;
        readonly EventExportFile.Factory eventExportFileFactory;
        readonly ILogger logger;
        readonly IEventRetentionStore eventRetentionStore;
        readonly IClock clock;

        public EventRetention(
            IEventRetentionConfigurationStore configurationStore,
            EventExportFile.Factory eventExportFileFactory,
            IEventRetentionStore eventRetentionStore,
            IClock clock,
            ILogger logger)
        {
            this.logger = logger;
            this.clock = clock;
            this.configurationStore = configurationStore;
            this.eventExportFileFactory = eventExportFileFactory;
            this.eventRetentionStore = eventRetentionStore;
        }

        /// <summary>
        /// Exports a batch of events from the database and deletes the exported events from the Event table.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns>True if there are more events to process</returns>
        public async Task<bool> ExportBatch(CancellationToken cancellationToken)
        {
            // FetchExportBatch is an async iterator, so nothing is fetched until WriteExportBatch
            // enumerates it; the timing started next therefore covers fetching as well as writing.
            var eventsToExport = FetchExportBatch(cancellationToken);
            var startTimestamp = Stopwatch.GetTimestamp();
            var exportResult = await WriteExportBatch(eventsToExport, cancellationToken);
            if (exportResult.IsEmpty())
            {
                logger.Information("No events found. Not exporting any records.");
                return false;
            }
            var elapsed = Stopwatch.GetElapsedTime(startTimestamp);

            logger.Debug("Exported {Count} records ({Elapsed:c})", exportResult.ExportedEventAutoIds.Count, elapsed);

            // Only the AutoIds that were actually written are deleted.
            await DeleteExportBatch(exportResult.ExportedEventAutoIds, cancellationToken);

            return exportResult.HasMoreEventsToExport;
        }

        async IAsyncEnumerable<ArchivableEvent> FetchExportBatch([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
        {
            var retentionDays = configurationStore.GetEventRetentionDays();
            // For example, with 30 retention days, the cutoff is midnight UTC at the start of the
            // day 30 days before the current time.
            var firstDayToKeep = (clock.GetUtcTime()
                - TimeSpan.FromDays(retentionDays));

            var firstDayToKeepDateTime = firstDayToKeep.Date;
            //We take an extra event to see if there are more events to export after this batch
            var archivableEvents = eventRetentionStore.FetchRecords(configurationStore.ExportBatchSize + 1, firstDayToKeepDateTime, cancellationToken);

            await foreach (var archivableEvent in archivableEvents.WithCancellation(cancellationToken))
            yield return archivableEvent;
        }

        /// <summary>
        /// Writes events into one file per day. Whenever an event's date differs from the previous
        /// event's date, the current file is closed and compressed and a new file is started.
        /// Writing stops once the batch size is reached.
        /// </summary>
        async Task<EventExportResult> WriteExportBatch(IAsyncEnumerable<ArchivableEvent> records, CancellationToken cancellationToken)
        {
            DateTime? previousDay = null;
            EventExportFile? eventExportFile = null;

            List<long> exportedEventAutoIds = new List<long>();
            try
            {
                await foreach (var @event in records.WithCancellation(cancellationToken))
                {
                    var day = @event.Occurred.Date;

                    if (eventExportFile is null)
                    {
                        eventExportFile = eventExportFileFactory(day);
                    }
                    else
                    {
                        // Count equals the batch size while one more event has arrived, and that
                        // extra event proves more remain. For example, with a batch size of 100
                        // and 101 events fetched, the 101st reaches this branch and is neither
                        // written nor recorded.
                        if (exportedEventAutoIds.Count == configurationStore.ExportBatchSize)
                        {
                            // We have reached the batch thresh hold, close the current file and stop exporting more events
                            eventExportFile.Close();
                            //Only compress the file once the day is complete.
                            if (previousDay != day)
                            {
                                // When the extra event falls on the same day, the .jsonl file
                                // stays on disk, and the next batch reopens it in append mode.
                                await eventExportFile.CompressExportFile(cancellationToken);
                            }
                            return EventExportResult.FinishedWithMoreEventToExport(exportedEventAutoIds);
                        }
                        else if (previousDay != day)
                        {
                            //We have moved on to a new day, start a new export file
                            eventExportFile.Close();
                            await eventExportFile.CompressExportFile(cancellationToken);
                            // The file was already closed, so it is only disposed and then
                            // replaced by a file for the new day.
                            eventExportFile.Dispose();
                            eventExportFile = eventExportFileFactory(day);
                        }
                    }

                    await eventExportFile.Write(@event, cancellationToken);

                    // An AutoId is recorded only after its event was written, so only written
                    // events are later deleted.
                    exportedEventAutoIds.Add(@event.AutoId);
                    previousDay = day;
                }

                if (eventExportFile is null)
                {
                    return EventExportResult.NothingWasExported();
                }

                // Reached when at most the batch size came back. If exactly the batch size came
                // back, this still reports no more events, and the last day's file is compressed.
                eventExportFile.Close();
                await eventExportFile.CompressExportFile(cancellationToken);

                return EventExportResult.FinishedWithNoMoreEventToExport(exportedEventAutoIds);
            }
            finally
            {
                // Covers early returns and exceptions; for a file that was already closed, Dispose
                // does nothing.
                eventExportFile?.Dispose();
            }
        }

        async Task DeleteExportBatch(IReadOnlyList<long> eventAutoIdsToDelete, CancellationToken cancellationToken)
        {
            var startTimestamp = Stopwatch.GetTimestamp();

            var i = 0;
            while (i < eventAutoIdsToDelete.Count)
            {
                var innerStartTimestamp = Stopwatch.GetTimestamp();
                // Re-read for every chunk, so a size halved after a timeout applies only to the
                // chunk that timed out.
                var currentBatchSize = configurationStore.DeleteBatchSize;

                // The retry wait is BetweenDeleteBatchDelay × attempt × 10; a 100 ms delay waits 1
                // s, then 2 s, then 3 s.
                var count = await Policy
                    .Handle<Exception>(e =>
                    {
                        // Only SQL command timeouts are retried, and only while the chunk can
                        // still shrink; any other exception, or a timeout at size 1, propagates
                        // out of ExportBatch.
                        var willRetry = eventRetentionStore.IsSqlCommandTimeout(e) && currentBatchSize > 1;
                        logger.Warning(e, "Could not delete events with batch size {BatchSize}, try again: {WillTryAgain}", currentBatchSize, willRetry);
                        return willRetry;
                    })
                    .WaitAndRetryForeverAsync(retryAttempt => configurationStore.BetweenDeleteBatchDelay * retryAttempt * 10,
                        (_, _, _) =>
                        {
                            // Halves the chunk before the next attempt, for example 100, 50, 25,
                            // 12, 6, 3, 1, and never goes below 1.
                            currentBatchSize = Math.Max(1, currentBatchSize / 2);
                        }
                    )
                    .ExecuteAsync(async ct =>
                    {
                        // Evaluated on every attempt, so a retry starts at the same index i with
                        // the smaller currentBatchSize.
                        var eventsToDelete = eventAutoIdsToDelete.Skip(i).Take(currentBatchSize);
                        return await eventRetentionStore.DeleteRecords(eventsToDelete, ct);
                    }, cancellationToken);

                // Advances by the number of AutoIds in the chunk that was attempted.
                i += Math.Min(currentBatchSize, eventAutoIdsToDelete.Count - i);
                logger.Verbose("Deleted {Count} records ({Elapsed:c})", count, Stopwatch.GetElapsedTime(innerStartTimestamp));

                // The pause also follows the last chunk; if cancellation is requested during it,
                // the delay throws.
                await Task.Delay(configurationStore.BetweenDeleteBatchDelay, cancellationToken);
            }

            logger.Debug("Cleaned {Count} records ({Elapsed:c})", eventAutoIdsToDelete.Count, Stopwatch.GetElapsedTime(startTimestamp));
        }
    }
}

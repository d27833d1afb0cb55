/*
 * Warns when audit events arrive faster than event retention can archive them. It takes the
 * average daily event count over the look-back window that begins at the earliest stored event.
 * That average is compared with the most events the configured batch size and batch delay allow
 * per day. The job then logs either a warning with a recommended batch size or an information
 * message, and the same window length sets the interval between runs.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Model.Events;
using Octopus.Core.Persistence;
using Octopus.Core.Util;
using Octopus.Time;
using Serilog;

namespace CalvaDor.ScheduledJobs.Jobs;

public class CheckForEventRetentionOutpacingJob : IOnePerClusterJob
{
    readonly IClock clock;
    readonly ILogger logger;
    readonly IReadOnlyDocumentStore<Event, string> eventDocumentStore;
    readonly IEventRetentionConfigurationStore store;

    public CheckForEventRetentionOutpacingJob(IClock clock,
        ILogger logger,
        IReadOnlyDocumentStore<Event, string> eventDocumentStore,
        // The Store has some config values for the batch datetime
        IEventRetentionConfigurationStore store)
    {
        this.clock = clock;
        this.logger = logger;
        this.eventDocumentStore = eventDocumentStore;
        this.store = store;
    }

    /// <summary>
    /// Daily capacity; for example 144 batches of 100 events give 14400.
    /// </summary>
    private int MaximumPossibleEventsArchivedPerDay => MaximumPossibleEventRetentionBatchesPerDay * store.ExportBatchSize;
    /// <summary>
    /// Whole export batches that fit in a day, truncated: a 10-minute delay gives 144, and a
    /// 7-minute delay gives 205 (205.7 truncated).
    /// </summary>
    private int MaximumPossibleEventRetentionBatchesPerDay => (int)(TimeSpan.FromDays(1) / store.BetweenExportBatchDelay);

    public DateTimeOffset GetNextRunTime()
    {
        return clock.GetUtcTime().Add(store.OutpacingAlertLookBackWindow);
    }

    public async Task Trigger(CancellationToken cancellationToken)
    {
        var earliestEvent = await eventDocumentStore.Query()
            .OrderBy(e => e.Occurred)
            .FirstOrDefaultAsync(cancellationToken);
        if (earliestEvent is null)
        {
            logger.Information("No events found. Audit log retention outpacing alerting skipped.");
            return;
        }

        // The window starts at the oldest event, not at the present, so the rate comes from the
        // earliest stretch of stored history.
        var endDate = earliestEvent.Occurred.Add(store.OutpacingAlertLookBackWindow);

        // The count is divided by the window in days and truncated, so 700 events over a 7-day
        // window give 100, and 699 give 99.
        var averageEventsPerDay = (int)(await eventDocumentStore
            .Query()
            .Where(e => e.Occurred < endDate)
            .CountAsync(cancellationToken) / store.OutpacingAlertLookBackWindow.TotalDays);

        // Strictly greater, so a rate equal to capacity takes the information branch.
        if (averageEventsPerDay > MaximumPossibleEventsArchivedPerDay)
        {
            // Rounds the needed batch size up to the next multiple of 100: 20000 events per day
            // over 144 batches needs 138.9, which becomes 200.
            var recommendedBatchSize = (int)(Math.Ceiling(((decimal)averageEventsPerDay / MaximumPossibleEventRetentionBatchesPerDay) / 100) * 100);
            logger.Warning(
                "Audit logs are growing faster than the rate of retention. From {StartDate:d} till {EndDate:d}, audit logs are growing by {AverageEventsPerDay} events per day on average. Audit log retention can only archive {MaximumPossibleEventsArchivedPerDay} events per day. To increase the batch size, please set the environment variable 'OCTOPUS__EventRetention__ExportBatchSize' to {RecommendedBatchSize}. For more information, please contact support@vendor.example",
                earliestEvent.Occurred, endDate, averageEventsPerDay, MaximumPossibleEventsArchivedPerDay, recommendedBatchSize);
        }
        else
        {
            logger.Information(
                "Audit log growth is within the rate of retention. From {StartDate:d} till {EndDate:d}, {AverageEventsPerDay} events per day were found on average. Audit log retention archives {MaximumPossibleEventsArchivedPerDay} events per day.",
                earliestEvent.Occurred, endDate, averageEventsPerDay, MaximumPossibleEventsArchivedPerDay);
        }
    }
}

/*
 * Hourly cluster-wide job that, when its feature toggle is on, starts one data bus retention run
 * by sending a single InitiateDataBusRetentionCommand. The command carries a new job id, a cut-off
 * instant, per-batch and total time limits, and whether Azure Files is in use. No deletion happens
 * here; the retention saga that handles the command drives the batches.
 */
using NodaTime;
using NodaTime.Extensions;
using NServiceBus;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.MessageContracts.ServiceBus.DataBusRetention;
using Octopus.Core.ExecutionsV2.Infrastructure;
using Serilog;

namespace Octopus.Core.Infrastructure.ServiceBus.DataBus.Retention;

public class DataBusRetentionJob(
    EnableDataBusRetentionFeatureToggle enableDataBusRetentionFeatureToggle,
    IAzureFilesDataStoreProvider azureFilesProvider,
    ICoreMessageSession messageSession,
    ILogger logger,
    IClock clock,
    INextRunTimeCalculator nextRunTimeCalculator)
    : IOnePerClusterJob, IRunnableJob
{
    public DateTimeOffset GetNextRunTime()
        // Run on the hour, with some jitter
        // Be careful if you change the job so that it needs to run more often - you could severely limit the number of available databus slots
        => nextRunTimeCalculator.GetNextRunTimeWithJitter(TimeSpan.FromHours(1), TimeSpan.FromMinutes(20));

    public async Task Trigger(CancellationToken cancellationToken)
    {
        if (!await enableDataBusRetentionFeatureToggle.IsEnabled(cancellationToken))
        {
            logger.Information(
                "DataBus retention disabled due to feature toggle {FeatureToggleSlug}.  Doing nothing.",
                enableDataBusRetentionFeatureToggle.Slug);
            return;
        }

        var jobId = new DataBusRetentionJobId();

        // The cut-off is the start of the current UTC hour, so a trigger at 14:37:12 sends
        // 14:00:00 as DeleteBefore.
        var afterJobStarted = GetThisHour();
        var timePerBatch = Duration.FromSeconds(30);
        // The 50-minute cap becomes the saga's total time limit, used both for its delayed timeout
        // check and for its per-batch time check.
        var maxJobDuration = Duration.FromMinutes(50);

        // Azure Files is included only if the provider returns a store at trigger time, and the
        // saga relies on this flag rather than checking again.
        var alsoDeleteFromAzureFiles = azureFilesProvider.GetAzureFilesDataBusStore() is not null;

        logger.Information("Initiating DataBus retention saga with JobId: {JobId}, DeleteBefore: {DeleteBefore}, Include Azure Files: {IncludeAzureFiles}",
            jobId,
            afterJobStarted,
            alsoDeleteFromAzureFiles);

        await messageSession.Send(
            new InitiateDataBusRetentionCommand(jobId, afterJobStarted, timePerBatch, maxJobDuration, alsoDeleteFromAzureFiles),
            cancellationToken);
    }

    private Instant GetThisHour()
    {
        var now = clock.GetCurrentInstant().ToDateTimeOffset();
        // Rebuilding from year, month, day and hour with a zero offset drops the minutes, seconds
        // and sub-second part of the UTC time.
        return new DateTimeOffset(now.Year, now.Month, now.Day, now.Hour, 0, 0, TimeSpan.Zero)
            .ToInstant();
    }
}

/*
 * Runs one data bus retention job as an NServiceBus saga keyed by its job id. The start command
 * stores the cut-off, batch duration and time limit, schedules a timeout check and requests the
 * first file system batch. Each batch-completed event requests the next batch until a completed
 * event ends that phase, after which an Azure Files phase runs the same way if it was flagged.
 * Handlers pass the current time to a method on the saga data, which updates state and returns a
 * SagaResponse for ApplyChanges. A run ends with a completed event, or a timed-out event when time
 * runs out.
 */
using System;
using System.Threading.Tasks;
using NodaTime;
using NServiceBus;
using NServiceBus.Persistence.Sql;
using Octopus.Core.MessageContracts.ServiceBus.DataBusRetention;
using Octopus.ServiceBus.Abstractions;
using Serilog;

namespace Octopus.Core.Infrastructure.ServiceBus.DataBus.Retention;

[SqlSaga]
[Endpoint("CoreEndpoint")]
public class DataBusRetentionJobSaga(IClock clock, ILogger logger)
    : OctopusNsbSaga<DataBusRetentionJobSagaData>,
        IAmStartedByMessages<InitiateDataBusRetentionCommand>,
        IHandleMessages<FileSystemRetentionBatchCompletedEvent>,
        IHandleMessages<FileSystemRetentionCompletedEvent>,
        IHandleMessages<AzureFilesRetentionBatchCompletedEvent>,
        IHandleMessages<AzureFilesRetentionCompletedEvent>,
        IHandleMessages<CheckDataBusRetentionTimeoutCommand>
{
    /// <summary>
    /// Every message's Id.Value is matched to DataBusRetentionJobId, so all messages of one run
    /// reach the same saga instance; the initiating command creates that instance when none
    /// matches.
    /// </summary>
    protected override void ConfigureHowToFindSaga(SagaPropertyMapper<DataBusRetentionJobSagaData> mapper)
    {
        // These messages always contain an Id, so can be mapped
        mapper.MapSaga(saga => saga.DataBusRetentionJobId)
            .ToMessage<InitiateDataBusRetentionCommand>(msg => msg.Id.Value)
            .ToMessage<FileSystemRetentionBatchCompletedEvent>(msg => msg.Id.Value)
            .ToMessage<FileSystemRetentionCompletedEvent>(msg => msg.Id.Value)
            .ToMessage<AzureFilesRetentionBatchCompletedEvent>(msg => msg.Id.Value)
            .ToMessage<AzureFilesRetentionCompletedEvent>(msg => msg.Id.Value)
            .ToMessage<CheckDataBusRetentionTimeoutCommand>(msg => msg.Id.Value);
    }

    public async Task Handle(InitiateDataBusRetentionCommand message, IMessageHandlerContext context)
    {
        // The saga's current time becomes StartedAt, from which the later time checks and the
        // final duration are measured.
        var response = Data.Start(message, clock.GetCurrentInstant(), logger);
        await ApplyChanges(context, response);
    }

    public async Task Handle(FileSystemRetentionBatchCompletedEvent message, IMessageHandlerContext context)
    {
        var response = Data.HandleFileSystemRetentionBatchCompleted(clock.GetCurrentInstant(), logger);
        await ApplyChanges(context, response);
    }

    public async Task Handle(FileSystemRetentionCompletedEvent message, IMessageHandlerContext context)
    {
        var response = Data.HandleFileSystemRetentionCompleted(clock.GetCurrentInstant(), logger);
        await ApplyChanges(context, response);
    }

    public async Task Handle(AzureFilesRetentionBatchCompletedEvent message, IMessageHandlerContext context)
    {
        var response = Data.HandleAzureFilesRetentionBatchCompleted(clock.GetCurrentInstant(), logger);
        await ApplyChanges(context, response);
    }

    public async Task Handle(AzureFilesRetentionCompletedEvent message, IMessageHandlerContext context)
    {
        var response = Data.HandleAzureFilesRetentionCompleted(clock.GetCurrentInstant(), logger);
        await ApplyChanges(context, response);
    }

    public async Task Handle(CheckDataBusRetentionTimeoutCommand message, IMessageHandlerContext context)
    {
        // The timeout takes no clock because its decision rests only on which phases have
        // finished.
        var response = Data.HandleTimeout(logger);
        await ApplyChanges(context, response);
    }
}

/// <summary>
/// Saga state for one run plus the decision logic each handler calls; the methods only change state
/// and return a SagaResponse, they send nothing themselves.
/// </summary>
public class DataBusRetentionJobSagaData : ContainSagaData
{
    // NSB requires the saga to be bound to a single ID if we want to correlate on an id in custom headers
    private DataBusRetentionJobId TypedId { get; set; } = new(Guid.Empty);

    // You can't have a property of same name with different type...
    public Guid DataBusRetentionJobId
    {
        // The Guid property is what the mapper and persistence use; each set rebuilds the typed
        // id, which stays at Guid.Empty until Start assigns it.
        get => TypedId.Value;
        set => TypedId = new DataBusRetentionJobId(value);
    }

    [Obsolete("Should only be used internally, NSB requires this to be public")]
    public Instant DeleteBefore { get; set; } = Instant.MinValue;

    [Obsolete("Should only be used internally, NSB requires this to be public")]
    public Duration BatchDuration { get; set; } = Duration.Zero;

    [Obsolete("Should only be used internally, NSB requires this to be public")]
    public Duration StopJobAfter { get; set; } = Duration.Zero;

    [Obsolete("Should only be used internally, NSB requires this to be public")]
    public Instant StartedAt { get; set; } = Instant.MinValue;

    [Obsolete("Should only be used internally, NSB requires this to be public")]
    public bool FileSystemComplete { get; set; }

    [Obsolete("Should only be used internally, NSB requires this to be public")]
    public bool AzureFilesComplete { get; set; }

    [Obsolete("Should only be used internally, NSB requires this to be public")]
    public bool AzureFilesConfigured { get; set; }

    [Obsolete("Should only be used internally, NSB requires this to be public")]
    public int TotalBatchesProcessed { get; set; }

    /// <summary>
    /// Pause before each file system batch after the first, and before the first Azure Files batch.
    /// </summary>
    private static readonly TimeSpan DelayBetweenBatches = TimeSpan.FromSeconds(2);

    public SagaResponse Start(
        InitiateDataBusRetentionCommand message,
        Instant now,
        ILogger logger)
    {
        logger.ForContext("JobId", message.Id)
            .Information(
                "Starting DataBus retention job {JobId} with a timeout of {MaxJobDurationSeconds}s, {BatchDurationSeconds}s per batch",
                message.Id,
                message.MaxJobDuration.TotalSeconds,
                message.BatchDuration.TotalSeconds);

        // Later handlers read the cut-off, batch duration, limit and Azure flag from this saga
        // state, not from their own messages.
        DataBusRetentionJobId = message.Id.Value;
        DeleteBefore = message.DeleteBefore;
        BatchDuration = message.BatchDuration;
        StopJobAfter = message.MaxJobDuration;
        StartedAt = now;
        AzureFilesConfigured = message.IncludeAzureFiles;

        // The timeout check is delayed by the full MaxJobDuration, while the first file system
        // batch is sent at once.
        return new SagaResponse(
            complete: false,
            toSend:
            [
                new DelayedCommand(
                    new CheckDataBusRetentionTimeoutCommand(message.Id),
                    message.MaxJobDuration.ToTimeSpan()),
                new DeleteNextBatchFromFileSystemCommand(message.Id, message.DeleteBefore, message.BatchDuration)
            ]
        );
    }

    public SagaResponse HandleFileSystemRetentionBatchCompleted(
        Instant now,
        ILogger logger)
    {
        var sagaLogger = logger.ForContext("JobId", DataBusRetentionJobId);

        // A batch finishing at or after StartedAt + StopJobAfter ends the run instead of asking
        // for more; with StartedAt 14:00:05 and a 50-minute limit, a batch completing at 14:50:05
        // ends it and is not counted.
        if (now >= StartedAt + StopJobAfter)
        {
            sagaLogger.Warning(
                "DataBus retention job timed out during FileSystem phase after {BatchCount} batches",
                TotalBatchesProcessed);

            return new SagaResponse(
                complete: true,
                toSend:
                [
                    new DataBusRetentionTimedOutEvent(TypedId, TotalBatchesProcessed)
                ]
            );
        }

        TotalBatchesProcessed++;
        sagaLogger.Debug("FileSystem batch {BatchNumber} completed, deleting next batch", TotalBatchesProcessed);

        // Each file system batch request repeats the same cut-off and batch duration, sent after
        // the two-second pause.
        return new SagaResponse(
            complete: false,
            toSend: [
                new DelayedCommand(
                    new DeleteNextBatchFromFileSystemCommand(TypedId, DeleteBefore, BatchDuration),
                    DelayBetweenBatches)
            ]
        );
    }

    public SagaResponse HandleFileSystemRetentionCompleted(
        Instant now,
        ILogger logger)
    {
        var sagaLogger = logger.ForContext("JobId", DataBusRetentionJobId);

        // The completion event is counted as one more batch in the total.
        TotalBatchesProcessed++;
        FileSystemComplete = true;
        sagaLogger.Information(
            "FileSystem store deletion phase completed after {BatchCount} batches", TotalBatchesProcessed);

        // Only start Azure Files phase if we know it's needed based on the provided flag
        if (AzureFilesConfigured)
        {
            sagaLogger.Information("Starting Azure Files store deletion phase");
            // The first Azure Files batch gets the same two-second delay as the file system
            // batches.
            return new SagaResponse(
                complete: false,
                toSend: [
                    new DelayedCommand(
                        new DeleteNextBatchFromAzureFilesCommand(TypedId, DeleteBefore, BatchDuration),
                        DelayBetweenBatches)
                ]
            );
        }

        sagaLogger.Information("Azure Files not configured, job complete");
        return CompletedResponse(logger, now);
    }

    public SagaResponse HandleAzureFilesRetentionBatchCompleted(
        Instant now,
        ILogger logger)
    {
        var sagaLogger = logger.ForContext("JobId", DataBusRetentionJobId);

        // Same limit as the file system phase, still measured from when the saga started rather
        // than from when this phase began.
        if (now >= StartedAt + StopJobAfter)
        {
            sagaLogger.Warning(
                "DataBus retention job timed out during Azure Files phase after {BatchCount} batches",
                TotalBatchesProcessed);

            return new SagaResponse(
                complete: true,
                toSend:
                [
                    new DataBusRetentionTimedOutEvent(TypedId, TotalBatchesProcessed)
                ]
            );
        }

        TotalBatchesProcessed++;
        sagaLogger.Debug("Azure Files batch {BatchNumber} completed, sending next batch", TotalBatchesProcessed);

        // Unlike the file system phase, the next Azure Files batch is sent with no delay.
        return new SagaResponse(
            complete: false,
            toSend: [new DeleteNextBatchFromAzureFilesCommand(TypedId, DeleteBefore, BatchDuration)]
        );
    }

    public SagaResponse HandleAzureFilesRetentionCompleted(
        Instant now,
        ILogger logger)
    {
        var sagaLogger = logger.ForContext("JobId", DataBusRetentionJobId);

        // Azure Files work only starts after FileSystemComplete is set, so in this flow both
        // phases are now done and a later timeout check finds nothing outstanding.
        TotalBatchesProcessed++;
        AzureFilesComplete = true;
        sagaLogger.Information(
            "Azure Files store deletion phase completed after {BatchCount} total batches",
            TotalBatchesProcessed);

        return CompletedResponse(logger, now);
    }

    public SagaResponse HandleTimeout(ILogger logger)
    {
        var sagaLogger = logger.ForContext("JobId", DataBusRetentionJobId);

        // && binds tighter than ||, so the run is unfinished if the file system phase is not done,
        // or if Azure Files was configured and its phase is not done; with AzureFilesConfigured
        // false only FileSystemComplete matters.
        var stillNeedsCheck = !FileSystemComplete || AzureFilesConfigured && !AzureFilesComplete;

        if (stillNeedsCheck)
        {
            sagaLogger.Warning(
                "DataBus retention timeout check triggered - job did not complete in time after {BatchCount} batches",
                TotalBatchesProcessed);

            return new SagaResponse(
                complete: true,
                toSend: [new DataBusRetentionTimedOutEvent(TypedId, TotalBatchesProcessed)]
            );
        }

        sagaLogger.Debug(
            "Timeout check triggered but job already complete, ignoring");
        // When all work is already done, the saga is left unchanged and nothing is sent.
        return new SagaResponse(
            complete: false,
            toSend: []
        );
    }

    private SagaResponse CompletedResponse(ILogger logger, Instant now)
    {
        // Duration runs from StartedAt, not from the DeleteBefore cut-off; a run started at
        // 14:00:05 and finished at 14:12:35 reports 750 seconds.
        var duration = now - StartedAt;
        logger.ForContext("JobId", DataBusRetentionJobId)
            .Information(
                "DataBus retention job completed successfully. Total batches: {BatchCount}, Duration: {Duration}s",
                TotalBatchesProcessed, duration.TotalSeconds);
        return new SagaResponse(
            complete: true,
            toSend: [new DataBusRetentionCompletedEvent(TypedId, TotalBatchesProcessed, duration)]
        );
    }
}

/*
 * Copies every field of a per-step statistics event into the telemetry event type, one for one and
 * in the same order, with no conversion or filtering. A change to either type's fields means
 * updating this positional constructor call.
 */
using Octopus.Core.Features.Telemetry.SnapshotTelemetry.ExecutionsV2.MessageContracts;

namespace Octopus.Core.Features.Telemetry.SnapshotTelemetry.ExecutionsV2;

public static class PerStepStatisticsComputedEventMapper
{
    public static PerStepStatisticsComputedTelemetryEvent Map(PerStepStatisticsComputedEvent source)
    {
        return new PerStepStatisticsComputedTelemetryEvent(
            source.SpaceId,
            source.ProjectId,
            source.RunbookId,
            source.DeploymentId,
            source.RunbookRunId,
            source.EnvironmentId,
            source.ServerTaskName,
            source.ServerTaskId,
            source.ServerTaskState,
            source.ExecutionPipeline,
            source.PerStepData,
            source.ServerTaskDurationSeconds,
            source.TimestampEpoch
        );
    }
}

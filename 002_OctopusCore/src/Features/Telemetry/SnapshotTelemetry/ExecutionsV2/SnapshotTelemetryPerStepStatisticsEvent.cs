/*
 * String-typed payload for one step's statistics, built by
 * PerStepStatisticsComputedTelemetryEvent, in which only ServerTaskId is non-nullable.
 */
using System.Collections.Generic;

namespace Octopus.Core.Features.Telemetry.SnapshotTelemetry.ExecutionsV2;

public record SnapshotTelemetryPerStepStatisticsEvent(
    string? SpaceId,
    string? ProjectId,
    string? RunbookId,
    string? DeploymentId,
    string? RunbookRunId,
    string? EnvironmentId,
    string? ServerTaskName,
    string ServerTaskId,
    int ServerTaskDurationSeconds,
    SortedDictionary<string, object> StepData);

/*
 * Turns one server task's per-step statistics into snapshot telemetry records. The constructor
 * stores task-level identifiers and a list of per-step dictionaries, each ordered by key.
 * Contribute then emits one record per dictionary. Each record pairs that step's data with the
 * same identifiers, task name, duration and timestamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.SnapshotTelemetry.ExecutionsV2;

public class PerStepStatisticsComputedTelemetryEvent : IProcessExecutionTelemetryEvent
{
    public PerStepStatisticsComputedTelemetryEvent(SpaceId spaceId, ProjectId? projectId, RunbookId? runbookId, DeploymentId? deploymentId, RunbookRunId? runbookRunId, DeploymentEnvironmentId environmentId, string serverTaskName, ServerTaskId serverTaskId, string serverTaskState, ExecutionPipeline? executionPipeline, List<SortedDictionary<string, object>> perStepData, int serverTaskDurationSeconds, DateTimeOffset timestampEpoch)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        RunbookId = runbookId;
        DeploymentId = deploymentId;
        RunbookRunId = runbookRunId;
        EnvironmentId = environmentId;
        ServerTaskName = serverTaskName;
        ServerTaskId = serverTaskId;
        ServerTaskState = serverTaskState;
        ExecutionPipeline = executionPipeline;
        ServerTaskDurationSeconds = serverTaskDurationSeconds;
        // A null list becomes an empty one, so Contribute returns an empty list instead of
        // throwing inside Select.
        PerStepData = perStepData ?? new List<SortedDictionary<string, object>>();
        TimestampEpoch = timestampEpoch;
    }

    public SpaceId SpaceId { get; }
    public ProjectId? ProjectId { get; }
    public RunbookId? RunbookId { get; }
    public DeploymentId? DeploymentId { get; }
    public RunbookRunId? RunbookRunId { get; }
    public DeploymentEnvironmentId? EnvironmentId { get; }
    public string ServerTaskName { get; }
    public ServerTaskId ServerTaskId { get; }
    public string ServerTaskState { get; }
    public ExecutionPipeline? ExecutionPipeline { get; }
    public int ServerTaskDurationSeconds { get; }
    public List<SortedDictionary<string, object>> PerStepData { get; }
    public DateTimeOffset TimestampEpoch { get; }

    /// <summary>
    /// Produces one instance per step dictionary, in list order. For example, three dictionaries
    /// give three instances whose task-level fields and timestamps are identical.
    /// </summary>
    public List<SnapshotTelemetryInstance> Contribute()
    {
        return PerStepData.Select(GetSnapshotTelemetryInstance).ToList();
    }

    private SnapshotTelemetryInstance GetSnapshotTelemetryInstance(SortedDictionary<string, object> stepData)
    {
        // Identifier wrappers are flattened to their string values, and a missing project,
        // runbook, deployment, run or environment becomes null. ServerTaskId is dereferenced
        // without a null check, so it must be set.
        var telemetryEvent = new SnapshotTelemetryPerStepStatisticsEvent(
            SpaceId?.Value,
            ProjectId?.Value,
            RunbookId?.Value,
            DeploymentId?.Value,
            RunbookRunId?.Value,
            EnvironmentId?.Value,
            ServerTaskName,
            ServerTaskId.Value,
            ServerTaskDurationSeconds,
            stepData);

        // The timestamp is sent as Unix milliseconds, so one second after the epoch becomes 1000.
        // Every step from the same task carries this same value.
        return new SnapshotTelemetryInstance("Executions.PerStepStatistics", telemetryEvent, TimestampEpoch.ToUnixTimeMilliseconds());
    }
}

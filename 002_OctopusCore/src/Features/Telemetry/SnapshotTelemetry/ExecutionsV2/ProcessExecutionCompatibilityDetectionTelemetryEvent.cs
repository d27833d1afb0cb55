/*
 * Holds the result of a compatibility check on a process execution: the list of rule evaluations,
 * the overall verdict and the identifiers of the checked task. The constructor only stores its
 * arguments. Contribute wraps them in a single snapshot record, turning identifier wrappers into
 * strings and the timestamp into Unix milliseconds.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Features.Telemetry.SnapshotTelemetry.ExecutionsV2.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.SnapshotTelemetry.ExecutionsV2;

public class ProcessExecutionCompatibilityDetectionTelemetryEvent : IProcessExecutionTelemetryEvent
{
    public ProcessExecutionCompatibilityDetectionTelemetryEvent(
        SpaceId spaceId,
        ProjectId? projectId,
        RunbookId? runbookId,
        DeploymentId? deploymentId,
        RunbookRunId? runbookRunId,
        DeploymentEnvironmentId environmentId,
        string serverTaskName,
        ServerTaskId serverTaskId,
        List<V2CompatibilityRuleEvaluationEvent> v2CompatibilityRuleEvaluationEvents,
        bool isCompatible,
        DateTimeOffset timestampEpoch)
    {
        V2CompatibilityRuleEvaluationEvents = v2CompatibilityRuleEvaluationEvents;
        IsCompatible = isCompatible;
        SpaceId = spaceId;
        ProjectId = projectId;
        RunbookId = runbookId;
        DeploymentId = deploymentId;
        RunbookRunId = runbookRunId;
        EnvironmentId = environmentId;
        ServerTaskName = serverTaskName;
        ServerTaskId = serverTaskId;
        TimestampEpoch = timestampEpoch;
    }

    /// <summary>
    /// This is the only settable property, so callers can replace the rule list after construction.
    /// Contribute reads whichever list is current when it is called.
    /// </summary>
    public List<V2CompatibilityRuleEvaluationEvent> V2CompatibilityRuleEvaluationEvents { get; set; }
    public bool IsCompatible { get; }

    public SpaceId SpaceId { get; }
    public ProjectId? ProjectId { get; }
    public RunbookId? RunbookId { get; }
    public DeploymentId? DeploymentId { get; }
    public RunbookRunId? RunbookRunId { get; }
    public DeploymentEnvironmentId? EnvironmentId { get; }
    public string ServerTaskName { get; }
    public ServerTaskId ServerTaskId { get; }
    public DateTimeOffset TimestampEpoch { get; }

    /// <summary>
    /// Always returns a list with exactly one instance, unlike the per-step event, which returns
    /// one instance per step.
    /// </summary>
    public List<SnapshotTelemetryInstance> Contribute()
    {
        // Optional identifiers become null strings when absent, while ServerTaskId is dereferenced
        // directly and must be present. The rule list is handed over by reference and not copied.
        var value = new SnapshotTelemetryV2CompatibilityDetectionEvent(
            V2CompatibilityRuleEvaluationEvents,
            SpaceId?.Value,
            ProjectId?.Value,
            RunbookId?.Value,
            DeploymentId?.Value,
            RunbookRunId?.Value,
            EnvironmentId?.Value,
            ServerTaskName,
            ServerTaskId.Value,
            IsCompatible);

        // The timestamp is converted to Unix milliseconds, so one second after the epoch becomes
        // 1000.
        var instance = new SnapshotTelemetryInstance("Executions.CompatibilityDetection", value, TimestampEpoch.ToUnixTimeMilliseconds());
        return new List<SnapshotTelemetryInstance> { instance };
    }
}

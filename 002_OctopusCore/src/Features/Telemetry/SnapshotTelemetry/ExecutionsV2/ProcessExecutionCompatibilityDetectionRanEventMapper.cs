/*
 * Copies each field of a compatibility-detection message into a
 * ProcessExecutionCompatibilityDetectionTelemetryEvent one to one, with no filtering or
 * conversion. The rule-evaluation list is passed as a reference, so both objects share the same
 * list.
 */
using Octopus.Core.Features.Telemetry.SnapshotTelemetry.ExecutionsV2.MessageContracts;

namespace Octopus.Core.Features.Telemetry.SnapshotTelemetry.ExecutionsV2;

public static class ProcessExecutionCompatibilityDetectionRanEventMapper
{
    public static ProcessExecutionCompatibilityDetectionTelemetryEvent Map(ProcessExecutionCompatibilityDetectionRanEvent source)
    {
        return new ProcessExecutionCompatibilityDetectionTelemetryEvent(
            source.SpaceId,
            source.ProjectId,
            source.RunbookId,
            source.DeploymentId,
            source.RunbookRunId,
            source.EnvironmentId,
            source.ServerTaskName,
            source.ServerTaskId,
            source.V2CompatibilityRuleEvaluationEvents,
            source.IsCompatible,
            source.TimestampEpoch);
    }
}

/*
 * Payload for a compatibility-detection record, plus the rule-evaluation type it carries. Each
 * evaluation holds a message, the rule and named arguments for that message, all set once in the
 * constructor and never changed afterwards.
 */
using System.Collections.Generic;

namespace Octopus.Core.Features.Telemetry.SnapshotTelemetry.ExecutionsV2;

public record SnapshotTelemetryV2CompatibilityDetectionEvent(
    List<V2CompatibilityRuleEvaluationEvent> V2CompatibilityRuleEvaluationEvents,
    string? SpaceId,
    string? ProjectId,
    string? RunbookId,
    string? DeploymentId,
    string? RunbookRunId,
    string? EnvironmentId,
    string? ServerTaskName,
    string ServerTaskId,
    bool IsCompatible);

public class V2CompatibilityRuleEvaluationEvent
{
    public V2CompatibilityRuleEvaluationEvent(string message, string rule, Dictionary<string, string> messageArgumentList)
    {
        Message = message;
        Rule = rule;
        MessageArgumentList = messageArgumentList;
    }

    public string Message { get; }
    public string Rule { get;  }
    public Dictionary<string, string> MessageArgumentList { get; }
}

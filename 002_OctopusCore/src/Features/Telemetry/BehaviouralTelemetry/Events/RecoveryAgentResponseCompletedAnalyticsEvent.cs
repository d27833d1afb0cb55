/*
 * Records a finished recovery agent response as a user event. The event carries the anonymized
 * space and server task ids, the duration and tool call counts, optional token counts and a
 * normalized list of the plugins used. All numeric values are stored as strings.
 */
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;

public class RecoveryAgentResponseCompletedAnalyticsEvent : UserBehaviouralAnalyticsEvent
{
    public RecoveryAgentResponseCompletedAnalyticsEvent(
        UserId userId,
        SpaceId spaceId,
        ServerTaskId serverTaskId,
        long durationMs,
        int? inputTokenCount,
        int? outputTokenCount,
        int toolCallCount,
        string[] pluginsUsed,
        DateTimeOffset time) : base("Recovery Agent Response Completed", userId, time)
    {
        SetAnonymizedEventProperty("Space Id", spaceId.Value);
        SetAnonymizedEventProperty("Server Task Id", serverTaskId.Value);
        SetEventProperty("Duration Ms", durationMs.ToString());
        // A null count produces a null string, which SetEventPropertyIfNotNull skips. Unknown
        // token counts are therefore left out rather than recorded as zero.
        SetEventPropertyIfNotNull("Input Token Count", inputTokenCount?.ToString());
        SetEventPropertyIfNotNull("Output Token Count", outputTokenCount?.ToString());
        SetEventProperty("Tool Call Count", toolCallCount.ToString());
        // Duplicates are removed and the names sorted before joining. For example, ["b","a","b"]
        // becomes "a, b", and an empty array gives "".
        SetEventProperty("Plugins Used", string.Join(", ", pluginsUsed.Distinct().OrderBy(x => x)));
    }
}

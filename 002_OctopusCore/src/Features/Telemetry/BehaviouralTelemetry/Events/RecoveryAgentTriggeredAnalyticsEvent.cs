/*
 * Records that the recovery agent was started, named "Recovery Agent Triggered". The event stores
 * whether this was a retry, together with the anonymized space and server task ids.
 */
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;

public class RecoveryAgentTriggeredAnalyticsEvent : UserBehaviouralAnalyticsEvent
{
    public RecoveryAgentTriggeredAnalyticsEvent(
        UserId userId,
        SpaceId spaceId,
        ServerTaskId serverTaskId,
        ProjectId? projectId,
        bool retry, DateTimeOffset time) : base("Recovery Agent Triggered", userId, time)
    {
        SetEventProperty("Retry", retry);
        SetAnonymizedEventProperty("Space Id", spaceId.Value);
        SetAnonymizedEventProperty("Server Task Id", serverTaskId.Value);
        // The project is optional. A null projectId yields a null value here, which the IfNotNull
        // setter skips.
        SetAnonymizedEventPropertyIfNotNull("Project Id", projectId?.Value);
    }
}

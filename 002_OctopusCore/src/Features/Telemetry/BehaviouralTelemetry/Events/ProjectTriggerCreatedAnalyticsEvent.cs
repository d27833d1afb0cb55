/*
 * Records the creation of a project trigger as a user behavioural event named "Project Trigger
 * Created". The trigger and project ids are anonymized, while the filter and action types are
 * stored as given. The channel id and the two monitored-type arrays are optional and are added
 * only when non-null, so callers leave them null to omit those properties entirely.
 */
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.ProjectTriggers;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;

public class ProjectTriggerCreatedAnalyticsEvent : UserBehaviouralAnalyticsEvent
{
    public ProjectTriggerCreatedAnalyticsEvent(
        UserId userId,
        DateTimeOffset time,
        ProjectTriggerId projectTriggerId,
        ProjectId projectId,
        string filterType,
        string actionType,
        ChannelId? channelId,
        string[]? monitoredDeploymentActionTypes,
        string[]? monitoredPackageFeedTypes
    ) : base("Project Trigger Created", userId, time)
    {
        SetAnonymizedEventProperty("Project Trigger Id", projectTriggerId.Value);
        SetAnonymizedEventProperty("Project Id", projectId.Value);
        SetEventProperty("Filter Type", filterType);
        SetEventProperty("Action Type", actionType);
        // The channel is stored under "New Release Channel Id" and goes through the anonymizing
        // setter like the other ids.
        if (channelId != null)
            SetAnonymizedEventProperty("New Release Channel Id", channelId.Value);
        if (monitoredDeploymentActionTypes != null)
            SetEventProperty("Monitored Deployment Action Types", monitoredDeploymentActionTypes);
        // The package feed types are stored under the key "Monitored Package Types", not
        // "Monitored Package Feed Types".
        if (monitoredPackageFeedTypes != null)
            SetEventProperty("Monitored Package Types", monitoredPackageFeedTypes);
    }
}

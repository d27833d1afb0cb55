/*
 * Records a change to a project trigger as a user behavioural event named "Project Trigger
 * Modified", with the same property set as trigger creation. The trigger, project and channel ids
 * are anonymized, and the filter and action types are stored unchanged. The channel and
 * monitored-type properties appear only when their arguments are non-null.
 */
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.ProjectTriggers;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;

public class ProjectTriggerModifiedAnalyticsEvent : UserBehaviouralAnalyticsEvent
{
    public ProjectTriggerModifiedAnalyticsEvent(
        UserId userId,
        DateTimeOffset time,
        ProjectTriggerId projectTriggerId,
        ProjectId projectId,
        string filterType,
        string actionType,
        ChannelId? channelId,
        string[]? monitoredDeploymentActionTypes,
        string[]? monitoredPackageFeedTypes
    ) : base("Project Trigger Modified", userId, time)
    {
        SetAnonymizedEventProperty("Project Trigger Id", projectTriggerId.Value);
        SetAnonymizedEventProperty("Project Id", projectId.Value);
        SetEventProperty("Filter Type", filterType);
        SetEventProperty("Action Type", actionType);
        // A null channel leaves "New Release Channel Id" unset rather than recording a null value.
        if (channelId != null)
            SetAnonymizedEventProperty("New Release Channel Id", channelId.Value);
        if (monitoredDeploymentActionTypes != null)
            SetEventProperty("Monitored Deployment Action Types", monitoredDeploymentActionTypes);
        // The feed-type array is recorded under "Monitored Package Types" only when supplied.
        if (monitoredPackageFeedTypes != null)
            SetEventProperty("Monitored Package Types", monitoredPackageFeedTypes);
    }
}

/*
 * Records a feed trigger action as a system event. Trigger, release and project ids are
 * anonymized, and the action type is sent as its enum name. The deployment action types and
 * package feed types go out as JSON arrays.
 */
using System;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.ProjectTriggers;
using Octopus.Core.Resources.Triggers;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events
{
    public class FeedTriggerActionExecutedAnalyticsEvent : SystemBehaviouralAnalyticsEvent
    {
        public FeedTriggerActionExecutedAnalyticsEvent(
            DateTimeOffset time,
            ProjectTriggerId projectTriggerId,
            ReleaseId releaseId,
            ProjectId projectId,
            TriggerActionType actionType,
            string[] deploymentActionTypes,
            string[] packageFeedTypes) : base("Feed Trigger Action Executed", time)
        {
            SetAnonymizedEventProperty("Project Trigger Id", projectTriggerId.Value);
            SetAnonymizedEventProperty("Release Id", releaseId.Value);
            SetAnonymizedEventProperty("Project Id", projectId.Value);
            SetEventProperty("Trigger Action Type", actionType.ToString());
            // Empty arrays are still added, as empty JSON arrays, unlike with
            // SetAnonymizedEventPropertyIfNotEmpty.
            SetEventProperty("Triggered Deployment Action Types", deploymentActionTypes);
            SetEventProperty("Triggered Package Types", packageFeedTypes);
        }
    }
}

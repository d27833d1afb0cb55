/*
 * Records that a user changed a project's disabled state, sending the anonymized project and space
 * ids. The new state is not included.
 */
using System;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Users;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events
{
    public class ProjectIsDisabledChangedAnalyticsEvent : UserBehaviouralAnalyticsEvent
    {
        public ProjectIsDisabledChangedAnalyticsEvent(UserId userId, ProjectId projectId, SpaceId spaceId, DateTimeOffset time) :
            base("Project IsDisabled Changed", userId, time)
        {
            SetAnonymizedEventProperty("Project Id", projectId.Value);
            SetAnonymizedEventProperty("Space Id", spaceId.Value);
        }
    }
}

/*
 * Records a project created by a user, with its anonymized id and whether it came from a template.
 */
using System;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events
{
    public class ProjectCreatedAnalyticsEvent : UserBehaviouralAnalyticsEvent
    {
        public ProjectCreatedAnalyticsEvent(UserId userId, ProjectId projectId, bool isTemplatedProject, bool isPrerelease, DateTimeOffset time) :
            base("Project Created", userId, time)
        {
            SetAnonymizedEventProperty("Project Id", projectId.Value);
            SetEventProperty("Project Template", isTemplatedProject ? "Yes" : "No");
            // Version is sent only for templated projects, as "Pre-release" or "Regular"; plain
            // projects carry no Version property.
            if (isTemplatedProject)
            {
                SetEventProperty("Version", isPrerelease ? "Pre-release" : "Regular");
            }
        }
    }
}

/*
 * Builds the Runbook Run Completed analytics event with anonymized project, runbook and
 * environment ids, the final event type, and any process templates used. It takes a plain
 * RunbookId, so the shared helpers are not called.
 */
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Runbooks.Telemetry
{
    public class RunbookRunCompletedAnalyticsEvent : UserBehaviouralAnalyticsEvent
    {
        public RunbookRunCompletedAnalyticsEvent(ProjectId projectId, RunbookId runbookId, DeploymentEnvironmentId environmentId, RunbookRunEventType eventType, UserId userId, DateTimeOffset time, ProcessTemplateUsageAnalytic[] processTemplates) : base("Runbook Run Completed", userId, time)
        {
            SetAnonymizedEventProperty("ProjectId", projectId.Value);
            // The id is set directly, so this event carries no Persistence or GitRef property.
            SetAnonymizedEventProperty("RunbookId", runbookId.Value);
            SetAnonymizedEventProperty("EnvironmentId", environmentId.Value);
            // The state is stored in clear as the enum name of the event type.
            SetEventProperty("State", eventType.ToString());
            SetAnonymizedEventPropertyIfNotEmpty("Process Templates", processTemplates);
        }
    }
}

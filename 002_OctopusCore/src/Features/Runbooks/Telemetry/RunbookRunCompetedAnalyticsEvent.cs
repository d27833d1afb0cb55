/*
 * Builds a "Runbook Run Completed" behavioural event for a user at a given time. The project,
 * runbook and environment ids are stored anonymized, while the run's event type is stored as plain
 * text.
 */
using System;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Runbooks.Telemetry
{
    public class RunbookRunCompetedAnalyticsEvent : UserBehaviouralAnalyticsEvent
    {
        public RunbookRunCompetedAnalyticsEvent(ProjectId projectId, RunbookId runbookId, DeploymentEnvironmentId environmentId, RunbookRunEventType eventType, UserId userId, DateTimeOffset time) : base("Runbook Run Completed", userId, time)
        {
            SetAnonymizedEventProperty("ProjectId", projectId.Value);
            SetAnonymizedEventProperty("RunbookId", runbookId.Value);
            SetAnonymizedEventProperty("EnvironmentId", environmentId.Value);
            // Unlike the ids, the enum's name text is recorded without anonymization.
            SetEventProperty("State", eventType.ToString());
        }
    }
}

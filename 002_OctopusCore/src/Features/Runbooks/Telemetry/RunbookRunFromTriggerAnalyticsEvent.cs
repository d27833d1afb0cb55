/*
 * Builds the Run Runbook From Trigger analytics event for a user, recording the runbook's identity
 * through the shared helper and anonymized project, environment and trigger ids.
 */
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.ProjectTriggers;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Runbooks.Telemetry;

public class RunbookRunFromTriggerAnalyticsEvent : UserBehaviouralAnalyticsEvent
{
    public RunbookRunFromTriggerAnalyticsEvent(ProjectId projectId, RunbookIdentifier runbookId, ProjectTriggerId triggerId, DeploymentEnvironmentId environmentId, UserId userId, DateTimeOffset time) : base("Run Runbook From Trigger", userId, time)
    {
        RunbookTelemetryExtensionMethods.SetRunbookIdProperties(this, runbookId);
        SetAnonymizedEventProperty("ProjectId", projectId.Value);
        SetAnonymizedEventProperty("EnvironmentId", environmentId.Value);
        // The trigger id is anonymized like the other ids, so runs from the same trigger can be
        // grouped.
        SetAnonymizedEventProperty("TriggerId", triggerId.Value);
    }
}

/*
 * Builds the Retry Runbook analytics event for a user, recording the runbook's identity through
 * the shared helper together with anonymized project and environment ids.
 */
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Runbooks.Telemetry;

public class RunbookRetryAnalyticsEvent : UserBehaviouralAnalyticsEvent
{
    public RunbookRetryAnalyticsEvent(ProjectId projectId, RunbookIdentifier runbookId, DeploymentEnvironmentId environmentId, UserId userId, DateTimeOffset time)
        : base("Retry Runbook", userId, time)
    {
        // Adds the runbook's id properties and its persistence type, plus the Git ref when it is
        // stored in Git.
        RunbookTelemetryExtensionMethods.SetRunbookIdProperties(this, runbookId);
        SetAnonymizedEventProperty("ProjectId", projectId.Value);
        SetAnonymizedEventProperty("EnvironmentId", environmentId.Value);
    }
}

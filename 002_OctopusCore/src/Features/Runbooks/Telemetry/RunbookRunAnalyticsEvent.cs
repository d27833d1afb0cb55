/*
 * Builds the Run Runbook analytics event for a user. It records the caller's role, the
 * default-branch flag when known, the runbook's identity through the shared helpers, and
 * anonymized project and environment ids.
 */
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Runbooks.Telemetry;

public class RunbookRunAnalyticsEvent : UserBehaviouralAnalyticsEvent
{
    public RunbookRunAnalyticsEvent(ProjectId projectId, RunbookIdentifier runbookId, DeploymentEnvironmentId environmentId, AnalyticsRunbookUserRole runbookUserRole, bool? isDefaultBranch, UserId userId, DateTimeOffset time) : base("Run Runbook", userId, time)
    {
        // The role is recorded in clear as its enum name, unlike the anonymized ids below.
        SetEventProperty("User Role", runbookUserRole.ToString());
        RunbookTelemetryExtensionMethods.SetRunbookDefaultBranch(this, isDefaultBranch);
        RunbookTelemetryExtensionMethods.SetRunbookIdProperties(this, runbookId);
        SetAnonymizedEventProperty("ProjectId", projectId.Value);
        SetAnonymizedEventProperty("EnvironmentId", environmentId.Value);
    }
}

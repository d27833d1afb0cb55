/*
 * Records, as a system event with no user, a project provisioned into an ephemeral environment.
 * The environment and project ids go through the anonymized setter, plus a flag for whether a
 * runbook run was involved.
 */
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;

public class ProjectProvisionedForEphemeralEnvironmentAnalyticsEvent : SystemBehaviouralAnalyticsEvent
{
    public ProjectProvisionedForEphemeralEnvironmentAnalyticsEvent(DateTimeOffset time, DeploymentEnvironmentId environmentId, ProjectId projectId, RunbookRunId provisioningRunbookRunId) : base("Ephemeral Environment Provisioned", time)
    {
        SetAnonymizedEventProperty("Environment Id", environmentId.Value);
        SetAnonymizedEventProperty("Project Id", projectId.Value);
        // The flag is true only when a runbook run id was supplied; a null id means provisioning
        // happened without one and records false.
        SetEventProperty("Was Runbook Run", provisioningRunbookRunId != null);
    }
}

/*
 * Records, as a system event with no user, a failed ephemeral environment provisioning for a
 * project. The environment and project ids are anonymized, with a flag for a runbook run.
 */
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;

public class ProjectProvisioningFailedForEphemeralEnvironmentAnalyticsEvent : SystemBehaviouralAnalyticsEvent
{
    public ProjectProvisioningFailedForEphemeralEnvironmentAnalyticsEvent(DateTimeOffset time, DeploymentEnvironmentId environmentId, ProjectId projectId, RunbookRunId provisioningRunbookRunId) : base("Ephemeral Environment Provisioning Failed", time)
    {
        SetAnonymizedEventProperty("Environment Id", environmentId.Value);
        SetAnonymizedEventProperty("Project Id", projectId.Value);
        // A null runbook run id records false, so failures that happened before or without any
        // runbook run are told apart from runbook failures.
        SetEventProperty("Was Runbook Run", provisioningRunbookRunId != null);
    }
}

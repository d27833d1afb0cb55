/*
 * Records that an ephemeral environment was deprovisioned for a project, as a system event with
 * anonymized environment and project ids.
 */
using System;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events
{
    public class ProjectDeprovisionedForEphemeralEnvironmentAnalyticsEvent : SystemBehaviouralAnalyticsEvent
    {
        public ProjectDeprovisionedForEphemeralEnvironmentAnalyticsEvent(
            DeploymentEnvironmentId environmentId,
            ProjectId projectId,
            RunbookRunId deprovisioningRunbookRunId,
            DateTimeOffset time) : base("Ephemeral Environment Deprovisioned", time)
        {
            SetAnonymizedEventProperty("Environment Id", environmentId.Value);
            SetAnonymizedEventProperty("Project Id", projectId.Value);
            // Only whether a run id exists is sent: any id gives "True", and null gives "False".
            SetEventProperty("Was Runbook Run", deprovisioningRunbookRunId != null);
        }
    }
}

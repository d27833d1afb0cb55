/*
 * Describes a failed deprovisioning of an ephemeral environment for a project as a system
 * analytics event named "Ephemeral Environment Deprovisioning Failed" at the given time.
 */
using System;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace Octopus.Core.Features.EphemeralEnvironments.Telemetry.Events
{
    public class ProjectDeprovisioningFailedForEphemeralEnvironmentAnalyticsEvent : SystemBehaviouralAnalyticsEvent
    {
        public ProjectDeprovisioningFailedForEphemeralEnvironmentAnalyticsEvent(
            DateTimeOffset time,
            DeploymentEnvironmentId environmentId,
            ProjectId projectId,
            RunbookRunId deprovisioningRunbookRunId) : base("Ephemeral Environment Deprovisioning Failed", time)
        {
            // Both ids are set with SetAnonymizedEventProperty, unlike the run flag below.
            SetAnonymizedEventProperty("Environment Id", environmentId.Value);
            SetAnonymizedEventProperty("Project Id", projectId.Value);
            // Only whether a run id was given is sent: null yields false, and any id yields true.
            SetEventProperty("Was Runbook Run", deprovisioningRunbookRunId != null);
        }
    }
}

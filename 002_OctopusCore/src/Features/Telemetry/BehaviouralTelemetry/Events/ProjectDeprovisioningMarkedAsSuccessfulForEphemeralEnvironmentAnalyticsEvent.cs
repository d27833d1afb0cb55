/*
 * Records, as a system event with no user, that an ephemeral environment's deprovisioning for a
 * project was marked successful. The environment and project ids go through the anonymized setter.
 */
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;

public class ProjectDeprovisioningMarkedAsSuccessfulForEphemeralEnvironmentAnalyticsEvent : SystemBehaviouralAnalyticsEvent
{
    public ProjectDeprovisioningMarkedAsSuccessfulForEphemeralEnvironmentAnalyticsEvent(DateTimeOffset time, DeploymentEnvironmentId environmentId, ProjectId projectId) : base("Ephemeral Environment Deprovisioning Marked As Successful", time)
    {
        SetAnonymizedEventProperty("Environment Id", environmentId.Value);
        SetAnonymizedEventProperty("Project Id", projectId.Value);
    }
}

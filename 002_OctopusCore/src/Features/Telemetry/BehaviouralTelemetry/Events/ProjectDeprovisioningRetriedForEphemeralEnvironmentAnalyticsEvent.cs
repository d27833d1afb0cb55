/*
 * Records, as a system event with no user, a retried deprovisioning of a project's ephemeral
 * environment. The environment and project ids are stored through the anonymized setter.
 */
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;

public class ProjectDeprovisioningRetriedForEphemeralEnvironmentAnalyticsEvent : SystemBehaviouralAnalyticsEvent
{
    public ProjectDeprovisioningRetriedForEphemeralEnvironmentAnalyticsEvent(DateTimeOffset time, DeploymentEnvironmentId environmentId, ProjectId projectId) : base("Ephemeral Environment Deprovisioning Retried", time)
    {
        SetAnonymizedEventProperty("Environment Id", environmentId.Value);
        SetAnonymizedEventProperty("Project Id", projectId.Value);
    }
}

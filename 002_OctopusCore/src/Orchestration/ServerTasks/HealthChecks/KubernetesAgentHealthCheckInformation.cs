/*
 * An immutable record of a Kubernetes agent's health-check facts. The permissions-controller
 * fields are null when that variable is absent.
 */
using Octopus.Versioning;

namespace Octopus.Core.Orchestration.ServerTasks.HealthChecks
{
    public record KubernetesAgentHealthCheckInformation(
        IVersion AgentVersion,
        IVersion TentacleVersion,
        string HelmReleaseName,
        string KubernetesNamespace,
        bool KubernetesMonitorEnabled,
        IVersion? OctopusPermissionsControllerVersion,
        string? OctopusPermissionsControllerMetrics);
}

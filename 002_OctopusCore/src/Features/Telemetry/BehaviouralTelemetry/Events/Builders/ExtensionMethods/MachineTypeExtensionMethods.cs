namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders.ExtensionMethods;

public static class MachineTypeExtensionMethods
{
    /// <summary>
    /// Used for behavioural telemetry - required because of expected naming from the downstream system
    /// </summary>
    public static string UseKubernetesAgentInsteadOfKubernetesTentacle(this string machineType)
    {
        // Only the exact Kubernetes tentacle type id is renamed; every other type, including
        // "None" and "Unknown", passes through unchanged.
        return machineType == Octopus.Kubernetes.KubernetesConstants.KubernetesTentacleDeploymentTargetType.Id
            ? "KubernetesAgent"
            : machineType;
    }
}

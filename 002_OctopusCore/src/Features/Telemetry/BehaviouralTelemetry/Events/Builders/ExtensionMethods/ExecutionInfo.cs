/*
 * Holds string-typed execution details read from variables and turns them into telemetry
 * properties. Where machine lookups miss, it fills in fallback labels.
 */
namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders.ExtensionMethods;

public record ExecutionInfo(string Location, string TargetName, string WorkerId, string IsDynamicWorker)
{
    public ExecutionInfoProperties GetTelemetryProperties(MachineInfo deploymentTarget, MachineInfo worker)
    {
        // Any value that does not parse as a boolean, including null, counts as not dynamic.
        var isDynamicWorker = bool.TryParse(IsDynamicWorker, out var isDynWorker) && isDynWorker;

        var deploymentTargetType = TargetName == null
            ? "None"
            : deploymentTarget?.Type ?? "Unknown";

        // For example, if WorkerId is "w-1", the worker lookup is null and IsDynamicWorker is
        // "True", the type is "Dynamic". With no WorkerId at all, the type is "None".
        var workerType = WorkerId == null
            ? "None"
            : worker?.Type ?? (isDynamicWorker ? "Dynamic" : "Unknown");

        var deploymentTargetTypeBehaviouralTelemetry = deploymentTargetType.UseKubernetesAgentInsteadOfKubernetesTentacle();
        var workerTypeBehaviouralTelemetry = workerType.UseKubernetesAgentInsteadOfKubernetesTentacle();

        // When no deployment target was found, the name falls back to "server/worker".
        return new ExecutionInfoProperties(
            Location,
            deploymentTarget?.Id,
            deploymentTargetTypeBehaviouralTelemetry,
            deploymentTarget?.Name ?? "server/worker",
            WorkerId,
            workerTypeBehaviouralTelemetry);
    }
}

/*
 * Maps a domain machine to the executions machine model by its runtime type. Deployment targets
 * and workers go to their own mappers along with endpoint mapping data. The second overload first
 * builds that data from the machine's endpoint and an endpoint service, then calls the first.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Machines.Mappers;
using Octopus.Core.Model.Machines;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromMachineToExecutionsMachine
{
    [return: NotNullIfNotNull("machine")]
    public static ExecutionsMachine? Map(Machine? machine, EndpointMappingData? endpointMappingData)
    {
        // Both inputs are needed, so a missing endpoint mapping data gives null here even for a
        // non-null machine.
        if (machine is null || endpointMappingData is null) return null;

        // Deployment targets are tested before workers; a machine matching neither falls through
        // to the exception.
        if (machine is Octopus.Core.Model.Machines.DeploymentTargets.DeploymentTarget deploymentTarget)
        {
            return MapFromDeploymentTargetToExecutionsDeploymentTarget.Map(deploymentTarget, endpointMappingData);
        }

        if (machine is Octopus.Core.Model.Machines.Workers.Worker worker)
        {
            return MapFromWorkerToExecutionsWorker.Map(worker, endpointMappingData);
        }

        // Any other machine subtype has no executions equivalent and is rejected with its runtime
        // type in the message.
        throw new ArgumentException($"Machine of type {machine.GetType()} cannot be mapped to an executions machine.");
    }

    [return: NotNullIfNotNull("machine")]
    public static ExecutionsMachine? Map(Machine? machine, IEndpointService? endpointService)
    {
        if (machine is null) return null;

        // The endpoint data is derived from the machine before delegating, so callers holding only
        // an endpoint service can still use the main overload.
        var endpointMappingData = EndpointMappingData.CreateFrom(machine.Endpoint, endpointService);
        return Map(machine, endpointMappingData);
    }
}

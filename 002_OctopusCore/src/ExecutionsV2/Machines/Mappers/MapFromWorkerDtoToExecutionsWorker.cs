/*
 * Builds an ExecutionsWorker from a WorkerDto. The endpoint and precheck are converted by their
 * own mappers first, and the remaining fields are copied across as they are.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;

namespace Octopus.Core.ExecutionsV2.Machines.Mappers;

public static class MapFromWorkerDtoToExecutionsWorker
{
    public static ExecutionsWorker Map(WorkerDto workerArguments)
    {
        var endpointDto = MapFromEndpointDtoToExecutionsEndpoint.Map(workerArguments.EndpointDto);

        var precheck = MapFromMachinePrecheckDtoToMachinePrecheck.Map(workerArguments.Precheck);

        // MachineId.Value unwraps the DTO's machine id into the plain value the ExecutionsWorker
        // constructor takes.
        return new ExecutionsWorker(workerArguments.MachineId.Value, workerArguments.Name, endpointDto, workerArguments.IsInProcess, workerArguments.IsDisabled, workerArguments.Version,
            workerArguments.HealthStatus, workerArguments.HealthLastChecked,
            workerArguments.MachinePolicyId, workerArguments.IsDynamicWorker, workerArguments.Slug, workerArguments.IsRunningInContainer, workerArguments.OperatingSystem, workerArguments.Architecture, workerArguments.ExecutionsWorkerPoolIds, precheck);
    }
}

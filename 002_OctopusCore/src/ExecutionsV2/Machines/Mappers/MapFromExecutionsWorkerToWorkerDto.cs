/*
 * Converts an ExecutionsWorker into a WorkerDto. A null worker gives null, and the
 * NotNullIfNotNull attribute lets callers treat the result as non-null whenever they pass a
 * non-null worker. The endpoint and precheck go through their own mappers, and the id is converted
 * with ToMachineId. The remaining values are passed positionally, so their order must match the
 * WorkerDto constructor.
 */
using System.Diagnostics.CodeAnalysis;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.MessageContracts.Features.Machines;

namespace Octopus.Core.ExecutionsV2.Machines.Mappers;

public class MapFromExecutionsWorkerToWorkerDto
{
    [return: NotNullIfNotNull("executionsWorker")]
    public static WorkerDto? Map(ExecutionsWorker? executionsWorker)
    {
        if (executionsWorker == null)
        {
            return null;
        }

        var endpointDto = MapFromExecutionsEndpointToEndpointDto.Map(executionsWorker.Endpoint);

        return new WorkerDto(executionsWorker.Id.ToMachineId(), executionsWorker.Name, endpointDto, executionsWorker.IsInProcess, executionsWorker.IsDisabled, executionsWorker.Version,
            executionsWorker.HealthStatus, executionsWorker.HealthLastChecked, executionsWorker.MachinePolicyId, executionsWorker.IsDynamicWorker, executionsWorker.Slug,
            executionsWorker.IsRunningInContainer, executionsWorker.OperatingSystem, executionsWorker.Architecture, executionsWorker.ExecutionsWorkerPoolIds, MapFromMachinePrecheckToMachinePrecheckDto.Map(executionsWorker.Precheck));
    }
}

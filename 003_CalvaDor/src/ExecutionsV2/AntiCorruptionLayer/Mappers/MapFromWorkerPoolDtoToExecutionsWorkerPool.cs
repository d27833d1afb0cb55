/*
 * Copies a worker pool DTO's `Id` and `Name` into an `ExecutionsWorkerPool`.
 */
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromWorkerPoolDtoToExecutionsWorkerPool
{
    public static ExecutionsWorkerPool Map(WorkerPoolDto dto)
    {
        return new ExecutionsWorkerPool(dto.Id, dto.Name);
    }
}

/*
 * Copies a worker pool's id, name and default flag into the start execution worker pool DTO.
 */
using Octopus.Core.Model.WorkerPools;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

public class MapFromWorkerPoolToWorkerPoolDto
{
    public static WorkerPoolDto Map(WorkerPool workerPool)
    {
        return new WorkerPoolDto(workerPool.Id, workerPool.Name, workerPool.IsDefault);
    }
}

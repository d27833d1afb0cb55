/*
 * Maps a worker task lease model to its resource, converting the raw string ids into typed ids for
 * the lease, worker, pool and server task.
 */
using Octopus.Core.Features.Workers.MessageContracts;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Resources.WorkerTaskLeases;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace Octopus.Core.Features.Workers.Mapping;

public static class WorkerTaskLeaseExtensionMethods
{
    public static WorkerTaskLeaseResource ToWorkerTaskLeaseResource(this WorkerTaskLease source)
    {
        return new()
               {
                   Id = source.Id.ToWorkerTaskLeaseId(),
                   SpaceId = source.SpaceId,
                   Name = source.Name,
                   WorkerId = source.WorkerId.ToWorkerId(),
                   WorkerPoolId = source.PoolId!.ToWorkerPoolId(),
                   ServerTaskId = source.TaskId.ToServerTaskId(),
                   Exclusive = source.Exclusive,
                   TakenAt = source.TakenAt
               };
    }
}

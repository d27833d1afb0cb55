/*
 * Records a lease linking a worker in a worker pool to a server task within a space. It stores
 * when the lease was taken and whether it is exclusive. The class carries only data and has no
 * behaviour of its own.
 */
using System;
using Octopus.Core.Features.Workers.MessageContracts;
using Octopus.Core.Model.Machines.Workers;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace Octopus.Core.Resources.WorkerTaskLeases;

public class WorkerTaskLeaseResource : IHaveSpaceResource, INamedResource
{
    public WorkerTaskLeaseResource()
    {
    }

    public WorkerTaskLeaseId Id { get; set; }
    public SpaceId SpaceId { get; set; }
    public string Name { get; set; }
    public WorkerId WorkerId { get; set; }
    public WorkerPoolId WorkerPoolId { get; set; }
    public ServerTaskId ServerTaskId { get; set; }
    public bool Exclusive { get; set; }
    /// <summary>
    /// TakenAt is a DateTime, so its time zone meaning rests on the Kind that the code assigning it
    /// uses.
    /// </summary>
    public DateTime TakenAt { get; set; }
}

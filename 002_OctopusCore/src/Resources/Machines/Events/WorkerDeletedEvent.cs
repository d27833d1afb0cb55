/*
 * Event for a deleted worker that carries the worker resource; CloseAnyOpenConnectionsToIt reads
 * its space id and endpoint to disconnect it.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources.Machines.Events;

[MessageContract]
public class WorkerDeletedEvent : IEvent
{
    protected WorkerDeletedEvent()
    {
    }

    public WorkerDeletedEvent(WorkerResource worker)
    {
        Worker = worker;
    }

    [Required]
    public WorkerResource Worker { get; }
}

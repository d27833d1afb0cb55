/*
 * Domain event for a newly created task that records its SpaceId and maps to
 * ServerTaskCreatedEvent with the converted task id and space.
 */
using Octopus.Core.Features.ServerTasks.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.ServerTasks;

public class ServerTaskCreatedDomainEvent : IDomainEvent, IMapToApiEvent
{
    /// <summary>
    /// Leaves both properties unset; only derived types or reflection-based creation can call it.
    /// </summary>
    protected ServerTaskCreatedDomainEvent() { }
    public ServerTaskCreatedDomainEvent(ServerTask serverTask, SpaceId spaceId)
    {
        ServerTask = serverTask;
        SpaceId = spaceId;
    }
    public ServerTask ServerTask { get; }
    public SpaceId SpaceId { get; private set; }

    public CalvaDor.MessageContracts.IEvent ToApiEvent()
    {
        return new ServerTaskCreatedEvent(ServerTask.Id.ToServerTaskId(), SpaceId);
    }
}

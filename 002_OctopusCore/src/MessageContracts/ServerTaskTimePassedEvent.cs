/*
 * Message event that carries only a server task id, set once through the public constructor and
 * marked required.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.MessageContracts;

[MessageContract]
public class ServerTaskTimePassedEvent : IEvent
{
    protected ServerTaskTimePassedEvent() { }

    public ServerTaskTimePassedEvent(ServerTaskId serverTaskId)
    {
        ServerTaskId = serverTaskId;
    }

    [Required] public ServerTaskId ServerTaskId { get; }
}

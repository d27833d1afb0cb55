using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.MessageContracts.ServiceBus;

/// <summary>
/// A server task is being cancelled. This form names no space: the space travels in the message's
/// SpaceId header, and the receiver republishes it as <see cref="ServerTaskCancellingServiceBusEventV2"/>.
/// </summary>
[MessageContract]
public class ServerTaskCancellingServiceBusEvent : IEvent
{
    public ServerTaskCancellingServiceBusEvent(ServerTaskId serverTaskId)
    {
        ServerTaskId = serverTaskId;
    }

    public ServerTaskId ServerTaskId { get; }
}

using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.MessageContracts.ServiceBus;

/// <summary>
/// A server task run by the resilient (V2) pipeline was cancelled; its process execution stops too.
/// </summary>
[MessageContract]
public class ServerTaskCancelledServiceBusEvent : IEvent, IHaveServerTaskId
{
    public ServerTaskCancelledServiceBusEvent(ServerTaskId serverTaskId, SpaceId spaceId)
    {
        ServerTaskId = serverTaskId;
        SpaceId = spaceId;
    }

    public ServerTaskId ServerTaskId { get; }
    public SpaceId SpaceId { get; }
}

using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.MessageContracts.ServiceBus;

/// <summary>
/// A server task run by the resilient (V2) pipeline is being cancelled; scoped by space, so its
/// process execution can be found and stopped.
/// </summary>
[MessageContract]
public class ServerTaskCancellingServiceBusEventV2 : IEvent
{
    public ServerTaskCancellingServiceBusEventV2(ServerTaskId serverTaskId, SpaceId spaceId)
    {
        ServerTaskId = serverTaskId;
        SpaceId = spaceId;
    }

    public ServerTaskId ServerTaskId { get; }
    public SpaceId SpaceId { get; }
}

using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.MessageContracts.ServiceBus;

/// <summary>
/// A server task run by the resilient (V2) pipeline has finished: succeeded, failed or been cancelled.
/// </summary>
[MessageContract]
public class ServerTaskCompletedEvent : IEvent
{
    public ServerTaskCompletedEvent(ServerTaskId serverTaskId, SpaceId spaceId)
    {
        ServerTaskId = serverTaskId;
        SpaceId = spaceId;
    }

    public ServerTaskId ServerTaskId { get; }
    public SpaceId SpaceId { get; }
}

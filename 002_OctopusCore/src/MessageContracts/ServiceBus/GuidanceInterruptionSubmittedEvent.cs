using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.MessageContracts.ServiceBus;

/// <summary>
/// Raised once a guidance (guided failure) interruption has been submitted. It carries the server
/// task and space it belongs to.
/// </summary>
[MessageContract]
public class GuidanceInterruptionSubmittedEvent : IEvent, IHaveServerTaskId
{
    public GuidanceInterruptionSubmittedEvent(ServerTaskId serverTaskId, SpaceId spaceId, InterruptionDto interruptionDto)
    {
        ServerTaskId = serverTaskId;
        SpaceId = spaceId;
        InterruptionDto = interruptionDto;
    }

    public ServerTaskId ServerTaskId { get; }
    public SpaceId SpaceId { get; }
    public InterruptionDto InterruptionDto { get; }
}

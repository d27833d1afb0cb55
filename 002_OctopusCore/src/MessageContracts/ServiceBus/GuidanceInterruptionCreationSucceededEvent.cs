using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.MessageContracts.ServiceBus;

/// <summary>
/// The interruption asked for with the external interruption id was created; InterruptionId is
/// the id it was stored under.
/// </summary>
public class GuidanceInterruptionCreationSucceededEvent : IEvent, IHaveServerTaskId
{
    public GuidanceInterruptionCreationSucceededEvent(ServerTaskId serverTaskId, SpaceId spaceId, ExternalInterruptionId externalInterruptionId, InterruptionId interruptionId)
    {
        ServerTaskId = serverTaskId;
        SpaceId = spaceId;
        ExternalInterruptionId = externalInterruptionId;
        InterruptionId = interruptionId;
    }

    public ServerTaskId ServerTaskId { get; }
    public SpaceId SpaceId { get; }
    public ExternalInterruptionId ExternalInterruptionId { get; }
    public InterruptionId InterruptionId { get; }
}

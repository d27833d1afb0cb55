using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.MessageContracts.ServiceBus;

/// <summary>
/// The interruption asked for with the external interruption id could not be created; carries the
/// error message.
/// </summary>
public class GuidanceInterruptionCreationFailedEvent : IEvent, IHaveServerTaskId
{
    public GuidanceInterruptionCreationFailedEvent(ServerTaskId serverTaskId, SpaceId spaceId, ExternalInterruptionId externalInterruptionId, string errorMessage)
    {
        ServerTaskId = serverTaskId;
        SpaceId = spaceId;
        ExternalInterruptionId = externalInterruptionId;
        ErrorMessage = errorMessage;
    }

    public ServerTaskId ServerTaskId { get; }
    public SpaceId SpaceId { get; }
    public ExternalInterruptionId ExternalInterruptionId { get; }
    public string ErrorMessage { get; }
}

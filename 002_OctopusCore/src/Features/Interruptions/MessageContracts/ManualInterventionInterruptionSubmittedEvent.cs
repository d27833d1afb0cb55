/*
 * Defines an immutable event, implementing IEvent and IHaveServerTaskId, that carries a server
 * task id, a space id and an InterruptionDto. All three are get-only and are set once by the
 * single constructor, which has no parameterless counterpart.
 */
using Octopus.Core.MessageContracts.ServiceBus;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Interruptions.MessageContracts;

[MessageContract]
public class ManualInterventionInterruptionSubmittedEvent : IEvent, IHaveServerTaskId
{
    public ManualInterventionInterruptionSubmittedEvent(ServerTaskId serverTaskId, SpaceId spaceId, InterruptionDto interruptionDto)
    {
        ServerTaskId = serverTaskId;
        SpaceId = spaceId;
        InterruptionDto = interruptionDto;
    }

    public ServerTaskId ServerTaskId { get; }
    public SpaceId SpaceId { get; }
    public InterruptionDto InterruptionDto { get; }
}

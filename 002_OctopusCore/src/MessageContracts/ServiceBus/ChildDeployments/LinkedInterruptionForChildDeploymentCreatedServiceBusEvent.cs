using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;

/// <summary>
/// The parent's linked interruption was raised; carries its id and the ids of the child
/// interruptions linked to it, which may be none.
/// </summary>
public class LinkedInterruptionForChildDeploymentCreatedServiceBusEvent : IEvent, IHaveServerTaskId
{
    public LinkedInterruptionForChildDeploymentCreatedServiceBusEvent(ServerTaskId parentServerTaskId, ServerTaskId childServerTaskId, SpaceId spaceId, InterruptionId parentInterruptionId, InterruptionId[] childInterruptionIds)
    {
        ParentServerTaskId = parentServerTaskId;
        ChildServerTaskId = childServerTaskId;
        SpaceId = spaceId;
        InterruptionId = parentInterruptionId;
        ChildInterruptionIds = childInterruptionIds;
    }

    public ServerTaskId ParentServerTaskId { get; }
    ServerTaskId IHaveServerTaskId.ServerTaskId => ParentServerTaskId;
    public ServerTaskId ChildServerTaskId { get; }
    public SpaceId SpaceId { get; }
    public InterruptionId InterruptionId { get; }
    public InterruptionId[] ChildInterruptionIds { get; }
}

using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;

/// <summary>
/// The child deployment is waiting on interruptions; the parent raises a linked interruption of
/// its own so that they can be answered from the parent.
/// </summary>
public class ChildDeploymentInterruptedServiceBusEvent : IEvent, IHaveExternalServerTaskId, IHaveServerTaskId
{
    public ChildDeploymentInterruptedServiceBusEvent(ExternalServerTaskId externalId, ServerTaskId parentServerTaskId, ServerTaskId childServerTaskId, SpaceId spaceId, DeploymentId deploymentId, InterruptionId[] interruptionIds)
    {
        ExternalId = externalId;
        ParentServerTaskId = parentServerTaskId;
        ChildServerTaskId = childServerTaskId;
        SpaceId = spaceId;
        DeploymentId = deploymentId;
        InterruptionIds = interruptionIds;
    }

    public ExternalServerTaskId ExternalId { get; }
    public ServerTaskId ParentServerTaskId { get; }
    ServerTaskId IHaveServerTaskId.ServerTaskId => ParentServerTaskId;
    public ServerTaskId ChildServerTaskId { get; }
    public SpaceId SpaceId { get; }
    public DeploymentId DeploymentId { get; }
    public InterruptionId[] InterruptionIds { get; }
}

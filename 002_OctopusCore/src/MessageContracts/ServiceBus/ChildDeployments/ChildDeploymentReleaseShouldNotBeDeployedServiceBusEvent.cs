using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;

/// <summary>
/// No child deployment was created because the step's deployment condition says the release
/// should not be deployed; Reason says why.
/// </summary>
public class ChildDeploymentReleaseShouldNotBeDeployedServiceBusEvent : IChildDeploymentCreationOutcomeServiceBusEvent, IHaveServerTaskId
{
    public ChildDeploymentReleaseShouldNotBeDeployedServiceBusEvent(ExternalServerTaskId externalId, SpaceId spaceId, ServerTaskId parentServerTaskId, string reason)
    {
        ExternalId = externalId;
        SpaceId = spaceId;
        ParentServerTaskId = parentServerTaskId;
        Reason = reason;
    }

    public ExternalServerTaskId ExternalId { get; }
    public SpaceId SpaceId { get; }
    public ServerTaskId ParentServerTaskId { get; }
    ServerTaskId IHaveServerTaskId.ServerTaskId => ParentServerTaskId;
    public string Reason { get; }
}

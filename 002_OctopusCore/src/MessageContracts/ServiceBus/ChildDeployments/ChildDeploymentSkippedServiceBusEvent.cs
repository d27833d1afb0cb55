using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;

/// <summary>
/// No child deployment was created because the tenanted deployment mode skips it; Reason
/// may say why.
/// </summary>
public class ChildDeploymentSkippedServiceBusEvent : IChildDeploymentCreationOutcomeServiceBusEvent, IHaveServerTaskId
{
    public ChildDeploymentSkippedServiceBusEvent(ExternalServerTaskId externalId, SpaceId spaceId, ServerTaskId parentServerTaskId, string reason)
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

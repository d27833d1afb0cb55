/*
 * Reports, as an event, that a parent task's child deployment could not be created, with the
 * reason as text. It is a creation outcome rather than a completion, so it has no child task,
 * deployment or output variables.
 */
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;

/// <summary>
/// The child deployment could not be created; Reason says why.
/// </summary>
public class ChildDeploymentCreationFailedServiceBusEvent : IChildDeploymentCreationOutcomeServiceBusEvent, IHaveServerTaskId
{
    public ChildDeploymentCreationFailedServiceBusEvent(ExternalServerTaskId externalId, SpaceId spaceId, ServerTaskId parentServerTaskId, string reason)
    {
        ExternalId = externalId;
        SpaceId = spaceId;
        ParentServerTaskId = parentServerTaskId;
        Reason = reason;
    }

    public ExternalServerTaskId ExternalId { get; }
    public SpaceId SpaceId { get; }
    public ServerTaskId ParentServerTaskId { get; }
    /// <summary>
    /// The parent task is the only task id this message has, and it is what IHaveServerTaskId
    /// returns.
    /// </summary>
    ServerTaskId IHaveServerTaskId.ServerTaskId => ParentServerTaskId;
    public string Reason { get; }
}

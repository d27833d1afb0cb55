/*
 * Reports, as an event, that a child deployment launched from a parent task timed out. It carries
 * the space, both task ids, the child's deployment id and the output variables the child had. It
 * is one of the completed child deployment events, and IHaveServerTaskId resolves to the parent
 * task.
 */
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;

/// <summary>
/// The child deployment timed out.
/// </summary>
public class ChildDeploymentTimedOutServiceBusEvent : IChildDeploymentCompletedServiceBusEvent, IHaveServerTaskId
{
    public ChildDeploymentTimedOutServiceBusEvent(ExternalServerTaskId externalId, SpaceId spaceId, ServerTaskId parentServerTaskId, ServerTaskId childServerTaskId, DeploymentId deploymentId, OutputVariableDto[] outputVariables)
    {
        ExternalId = externalId;
        SpaceId = spaceId;
        ParentServerTaskId = parentServerTaskId;
        ChildServerTaskId = childServerTaskId;
        DeploymentId = deploymentId;
        OutputVariables = outputVariables;
    }

    public ExternalServerTaskId ExternalId { get; }
    public SpaceId SpaceId { get; }
    public ServerTaskId ParentServerTaskId { get; }
    /// <summary>
    /// Explicit implementation that answers with the parent task id.
    /// </summary>
    ServerTaskId IHaveServerTaskId.ServerTaskId => ParentServerTaskId;
    public ServerTaskId ChildServerTaskId { get; }
    public DeploymentId DeploymentId { get; }
    /// <summary>
    /// The same array object the constructor received, typed read-only.
    /// </summary>
    public IReadOnlyCollection<OutputVariableDto> OutputVariables { get; }
}

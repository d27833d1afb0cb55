/*
 * Reports, as an event, that a child deployment launched from a parent task succeeded. It carries
 * the space, both task ids, the child's deployment id and its output variables. It adds a flag for
 * warnings or errors, which is the one field the other completion events lack. Through
 * IHaveServerTaskId it names the parent task.
 */
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;

/// <summary>
/// The child deployment succeeded; HasWarningsOrErrors tells whether its log holds warnings or
/// errors.
/// </summary>
public class ChildDeploymentSucceededServiceBusEvent : IChildDeploymentCompletedServiceBusEvent, IHaveServerTaskId
{
    public ChildDeploymentSucceededServiceBusEvent(ExternalServerTaskId externalId, SpaceId spaceId, ServerTaskId parentServerTaskId, ServerTaskId childServerTaskId, DeploymentId deploymentId, OutputVariableDto[] outputVariables, bool hasWarningsOrErrors)
    {
        ExternalId = externalId;
        SpaceId = spaceId;
        ParentServerTaskId = parentServerTaskId;
        ChildServerTaskId = childServerTaskId;
        DeploymentId = deploymentId;
        OutputVariables = outputVariables;
        HasWarningsOrErrors = hasWarningsOrErrors;
    }

    public ExternalServerTaskId ExternalId { get; }
    public SpaceId SpaceId { get; }
    public ServerTaskId ParentServerTaskId { get; }
    /// <summary>
    /// Explicitly implemented, so IHaveServerTaskId yields the parent task rather than the child.
    /// </summary>
    ServerTaskId IHaveServerTaskId.ServerTaskId => ParentServerTaskId;
    public ServerTaskId ChildServerTaskId { get; }
    public DeploymentId DeploymentId { get; }
    /// <summary>
    /// Holds the constructor's array itself, not a copy, behind a read-only collection type.
    /// </summary>
    public IReadOnlyCollection<OutputVariableDto> OutputVariables { get; }
    public bool HasWarningsOrErrors { get; }
}

using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;

/// <summary>
/// A child deployment exists for the step: just created, or one already in progress for the same
/// release. Carries its task and deployment ids, the release description, the link to the
/// deployment and any note about the tenanted deployment mode.
/// </summary>
public class ChildDeploymentCreatedServiceBusEvent : IChildDeploymentCreationOutcomeServiceBusEvent, IHaveServerTaskId
{
    public ChildDeploymentCreatedServiceBusEvent(ExternalServerTaskId externalId,
        SpaceId spaceId,
        ServerTaskId parentServerTaskId,
        ServerTaskId childServerTaskId,
        DeploymentId childDeploymentId,
        string releaseDescription,
        string childDeploymentWebUrl,
        string? deploymentModeLogMessage)
    {
        ExternalId = externalId;
        SpaceId = spaceId;
        ParentServerTaskId = parentServerTaskId;
        ChildServerTaskId = childServerTaskId;
        ChildDeploymentId = childDeploymentId;
        ReleaseDescription = releaseDescription;
        ChildDeploymentWebUrl = childDeploymentWebUrl;
        DeploymentModeLogMessage = deploymentModeLogMessage;
    }

    public ExternalServerTaskId ExternalId { get; }
    public SpaceId SpaceId { get; }
    public ServerTaskId ParentServerTaskId { get; }
    ServerTaskId IHaveServerTaskId.ServerTaskId => ParentServerTaskId;
    public ServerTaskId ChildServerTaskId { get; }
    public DeploymentId ChildDeploymentId { get; }
    public string ReleaseDescription { get; }
    public string ChildDeploymentWebUrl { get; }
    public string? DeploymentModeLogMessage { get; }
}

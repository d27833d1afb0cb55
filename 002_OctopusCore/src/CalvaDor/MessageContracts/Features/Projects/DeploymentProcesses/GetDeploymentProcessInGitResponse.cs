using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.DeploymentProcesses;

/// <summary>
/// The deployment process that was asked for, as it stands at the Git reference.
/// </summary>
[MessageContract]
public class GetDeploymentProcessInGitResponse
{
    protected GetDeploymentProcessInGitResponse()
    {
    }

    public GetDeploymentProcessInGitResponse(DeploymentProcessResource deploymentProcessResource)
    {
        DeploymentProcessResource = deploymentProcessResource;
    }

    [Required]
    public DeploymentProcessResource DeploymentProcessResource { get; set; } = default!;
}

using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.DeploymentProcesses;

/// <summary>
/// The deployment process that was asked for, with its process elements, as it stands at the Git reference.
/// </summary>
[MessageContract]
public class GetDeploymentProcessInGitResponseV2
{
    protected GetDeploymentProcessInGitResponseV2()
    {
    }

    public GetDeploymentProcessInGitResponseV2(DeploymentProcessV2Resource deploymentProcessResource)
    {
        DeploymentProcessResource = deploymentProcessResource;
    }

    [Required]
    public DeploymentProcessV2Resource DeploymentProcessResource { get; set; } = default!;
}

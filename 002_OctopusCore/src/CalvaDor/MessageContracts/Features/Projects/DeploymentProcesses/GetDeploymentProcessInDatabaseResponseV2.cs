using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.DeploymentProcesses;

/// <summary>
/// The deployment process that was asked for, with its process elements.
/// </summary>
[MessageContract]
public class GetDeploymentProcessInDatabaseResponseV2
{
    protected GetDeploymentProcessInDatabaseResponseV2()
    {
    }

    public GetDeploymentProcessInDatabaseResponseV2(DeploymentProcessV2Resource deploymentProcessResource)
    {
        DeploymentProcessResource = deploymentProcessResource;
    }

    [Required]
    public DeploymentProcessV2Resource DeploymentProcessResource { get; set; } = default!;
}

using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.DeploymentProcesses;

/// <summary>
/// A page of deployment processes, with the links of the pages beside it.
/// </summary>
[MessageContract]
public class GetAllDeploymentProcessesResponse
{
    protected GetAllDeploymentProcessesResponse()
    {
    }

    public GetAllDeploymentProcessesResponse(ResourceCollection<DeploymentProcessResource> deploymentProcesses)
    {
        DeploymentProcesses = deploymentProcesses;
    }

    [Required]
    public ResourceCollection<DeploymentProcessResource> DeploymentProcesses { get; set; } = default!;
}

using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.DeploymentEnvironments;

/// <summary>
/// Reads one environment by its exact name; none or more than one is an error.
/// </summary>
[MessageContract]
public class GetDeploymentEnvironmentByNameRequest : IRequest<GetDeploymentEnvironmentByNameRequest, GetDeploymentEnvironmentByNameResponse>
{
    protected GetDeploymentEnvironmentByNameRequest()
    {
    }

    public GetDeploymentEnvironmentByNameRequest(DeploymentEnvironmentName name)
    {
        Name = name;
    }

    [Required]
    public DeploymentEnvironmentName Name { get; set; } = default!;
}

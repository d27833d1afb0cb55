using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.DeploymentEnvironments;

/// <summary>
/// Reads the environments with the names given; each name must match exactly one environment.
/// </summary>
[MessageContract]
public class GetDeploymentEnvironmentsByNamesRequest : IRequest<GetDeploymentEnvironmentsByNamesRequest, GetDeploymentEnvironmentsByNamesResponse>
{
    protected GetDeploymentEnvironmentsByNamesRequest()
    {
    }

    public GetDeploymentEnvironmentsByNamesRequest(DeploymentEnvironmentName[] names)
    {
        Names = names;
    }

    [Required]
    public DeploymentEnvironmentName[] Names { get; set; } = [];
}

using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.DeploymentEnvironments;

/// <summary>
/// The environment that carries the name asked for.
/// </summary>
[MessageContract]
public class GetDeploymentEnvironmentByNameResponse
{
    protected GetDeploymentEnvironmentByNameResponse()
    {
    }

    public GetDeploymentEnvironmentByNameResponse(EnvironmentResource resource)
    {
        Resource = resource;
    }

    [Required]
    public EnvironmentResource Resource { get; set; } = default!;
}

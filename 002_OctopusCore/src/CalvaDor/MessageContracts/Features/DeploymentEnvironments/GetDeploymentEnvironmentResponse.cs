/*
 * Reply message wrapping one EnvironmentResource; the protected constructor is for deserializers
 * and the public one sets the required resource.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.DeploymentEnvironments;

/// <summary>
/// The environment asked for.
/// </summary>
[MessageContract]
public class GetDeploymentEnvironmentResponse
{
    protected GetDeploymentEnvironmentResponse()
    {
    }

    public GetDeploymentEnvironmentResponse(EnvironmentResource deploymentEnvironment)
    {
        DeploymentEnvironment = deploymentEnvironment;
    }

    [Required]
    public EnvironmentResource DeploymentEnvironment { get; set; } = default!;
}

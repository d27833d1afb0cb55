/*
 * Reply message wrapping one DeploymentResource; the protected constructor is for deserializers
 * and the public one sets the required deployment.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace CalvaDor.MessageContracts.Features.Deployments;

/// <summary>
/// The deployment that was asked for.
/// </summary>
[MessageContract]
public class GetDeploymentByIdResponse
{
    protected GetDeploymentByIdResponse()
    {
    }

    public GetDeploymentByIdResponse(DeploymentResource deployment)
    {
        Deployment = deployment;
    }

    [Required]
    public DeploymentResource Deployment { get; set; } = default!;
}

/*
 * Wraps the deployment created, as one required resource set through the constructor.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

/// <summary>
/// Wraps the deployment that was created.
/// </summary>
[MessageContract]
public class CreateDeploymentResponse
{
    protected CreateDeploymentResponse()
    {
    }

    public CreateDeploymentResponse(DeploymentResource deployment)
    {
        Deployment = deployment;
    }

    /// <summary>
    /// Null until set; [Required] flags a reply built without it.
    /// </summary>
    [Required]
    public DeploymentResource Deployment { get; set; } = null!;
}

/*
 * Wraps the deployment created by overriding freezes, as one required resource.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

/// <summary>
/// Wraps the deployment that was created.
/// </summary>
[MessageContract]
public class CreateDeploymentFreezeOverrideResponse
{
    protected CreateDeploymentFreezeOverrideResponse()
    {
    }

    public CreateDeploymentFreezeOverrideResponse(DeploymentResource deployment)
    {
        Deployment = deployment;
    }

    /// <summary>
    /// Null until the constructor or a setter fills it.
    /// </summary>
    [Required]
    public DeploymentResource Deployment { get; set; } = null!;
}

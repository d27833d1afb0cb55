/*
 * Carries one DeploymentResource back as the reply that GetDeploymentRequest names.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

/// <summary>
/// Wraps the deployment that was found.
/// </summary>
[MessageContract]
public class GetDeploymentResponse
{
    protected GetDeploymentResponse()
    {
    }

    public GetDeploymentResponse(DeploymentResource deployment)
    {
        Deployment = deployment;
    }

    /// <summary>
    /// Null only on an instance built by the protected constructor and never assigned.
    /// </summary>
    [Required]
    public DeploymentResource Deployment { get; set; } = null!;
}

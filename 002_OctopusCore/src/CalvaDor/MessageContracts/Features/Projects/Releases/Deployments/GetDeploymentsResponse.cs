/*
 * Returns a ResourceCollection of DeploymentResource as the reply to GetDeploymentsRequest,
 * holding the page that request asked for.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

/// <summary>
/// One page of deployments.
/// </summary>
[MessageContract]
public class GetDeploymentsResponse
{
    protected GetDeploymentsResponse()
    {
    }

    public GetDeploymentsResponse(ResourceCollection<DeploymentResource> deploymentResources)
    {
        DeploymentResources = deploymentResources;
    }

    /// <summary>
    /// Holds whatever collection the public constructor was given, and stays null after the
    /// protected one.
    /// </summary>
    [Required]
    public ResourceCollection<DeploymentResource>? DeploymentResources { get; set; }
}

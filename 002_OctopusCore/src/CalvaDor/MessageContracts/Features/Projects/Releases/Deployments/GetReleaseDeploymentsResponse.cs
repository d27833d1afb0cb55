/*
 * Returns one ResourceCollection page of DeploymentResource for GetReleaseDeploymentsRequest.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

/// <summary>
/// One page of the release's deployments.
/// </summary>
[MessageContract]
public class GetReleaseDeploymentsResponse
{
    protected GetReleaseDeploymentsResponse()
    {
    }

    public GetReleaseDeploymentsResponse(ResourceCollection<DeploymentResource> deployments)
    {
        Deployments = deployments;
    }

    /// <summary>
    /// Non-nullable type, but left null by the protected constructor until set.
    /// </summary>
    [Required]
    public ResourceCollection<DeploymentResource> Deployments { get; set; } = null!;
}

/*
 * Response wrapping the deployment collection for a release-deployments request. The collection is
 * required and is given to the public constructor, while the protected one leaves it null.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace Octopus.Core.Features.Projects.Releases.Deployments.Bff.MessageContracts;

[MessageContract]
[Experimental]
public class GetUnpaginatedReleaseDeploymentsBffResponse
{
    protected GetUnpaginatedReleaseDeploymentsBffResponse()
    {
    }

    public GetUnpaginatedReleaseDeploymentsBffResponse(ResourceCollection<DeploymentResource> deployments)
    {
        Deployments = deployments;
    }

    [Required]
    public ResourceCollection<DeploymentResource> Deployments { get; set; } = null!;
}

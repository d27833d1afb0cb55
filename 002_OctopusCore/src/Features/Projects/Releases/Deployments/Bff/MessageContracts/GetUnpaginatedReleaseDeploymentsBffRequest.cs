/*
 * Request for the deployments of one release in a space, answered by
 * GetUnpaginatedReleaseDeploymentsBffResponse. There is no Skip, so the only size control is an
 * optional Take.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Projects.Releases.Deployments.Bff.MessageContracts;

[MessageContract]
[Experimental]
public class GetUnpaginatedReleaseDeploymentsBffRequest : IRequest<GetUnpaginatedReleaseDeploymentsBffRequest, GetUnpaginatedReleaseDeploymentsBffResponse>
{
    protected GetUnpaginatedReleaseDeploymentsBffRequest()
    {
    }

    public GetUnpaginatedReleaseDeploymentsBffRequest(SpaceId spaceId, ReleaseId releaseId)
    {
        SpaceId = spaceId;
        ReleaseId = releaseId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ReleaseId ReleaseId { get; set; } = null!;

    /// <summary>
    /// Nullable, so leaving it unset is distinct from passing 0.
    /// </summary>
    [Optional]
    public int? Take { get; set; }
}

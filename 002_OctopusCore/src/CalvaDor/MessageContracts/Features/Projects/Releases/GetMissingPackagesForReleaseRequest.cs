using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects.Releases;

/// <summary>
/// Lists the packages a release uses from the built-in feed that the feed no longer holds.
/// </summary>
[MessageContract]
public class GetMissingPackagesForReleaseRequest : IRequest<GetMissingPackagesForReleaseRequest, GetMissingPackagesForReleaseResponse>, ISpaceScoped
{
    protected GetMissingPackagesForReleaseRequest()
    {
    }

    public GetMissingPackagesForReleaseRequest(SpaceId spaceId, ReleaseId releaseId)
    {
        SpaceId = spaceId;
        ReleaseId = releaseId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ReleaseId ReleaseId { get; set; } = null!;
}

/*
 * Pages through the deployments of one release in a space. The constructor sets space and release,
 * while Skip and Take stay null unless assigned.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

/// <summary>
/// Lists a release's deployments, a page at a time.
/// </summary>
[MessageContract]
public class GetReleaseDeploymentsRequest : IRequest<GetReleaseDeploymentsRequest, GetReleaseDeploymentsResponse>, IOptionalPaginationRequest, ISpaceScoped
{
    protected GetReleaseDeploymentsRequest()
    {
    }

    public GetReleaseDeploymentsRequest(SpaceId spaceId, ReleaseId releaseId)
    {
        SpaceId = spaceId;
        ReleaseId = releaseId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ReleaseId ReleaseId { get; set; } = null!;

    /// <summary>
    /// The paging attributes carry validation and description for the offset and page size; null
    /// means none was given.
    /// </summary>
    [PaginationSkipValidator, PaginationSkipDescription, Optional]
    public int? Skip { get; set; }

    [PaginationTakeValidator, PaginationTakeDescription, Optional]
    public int? Take { get; set; }
}

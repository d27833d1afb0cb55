/*
 * Requests a page of a space's releases and names GetReleasesResponse as its reply; the
 * constructor sets only the space.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Versioning;

namespace CalvaDor.MessageContracts.Features.Projects.Releases;

/// <summary>
/// Lists a page of the releases of a space, newest first.
/// </summary>
[MessageContract]
public class GetReleasesRequest : IRequest<GetReleasesRequest, GetReleasesResponse>, IOptionalPaginationRequest, ISpaceScoped
{
    protected GetReleasesRequest()
    {
    }

    public GetReleasesRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    /// <summary>
    /// Skip and Take stay null unless assigned; the stacked attributes carry their paging
    /// validation and description.
    /// </summary>
    [PaginationSkipDescription]
    [PaginationSkipValidator]
    [Optional]
    public int? Skip { get; set; }

    [PaginationTakeDescription]
    [PaginationTakeValidator]
    [Optional]
    public int? Take { get; set; }
}

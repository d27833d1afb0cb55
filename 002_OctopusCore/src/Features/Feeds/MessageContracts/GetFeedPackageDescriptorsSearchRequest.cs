using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Feeds.MessageContracts;

/// <summary>
/// Searches package descriptions in one feed; paging is optional, so Skip and Take may both be
/// null.
/// </summary>
[MessageContract]
public class GetFeedPackageDescriptorsSearchRequest : IRequest<GetFeedPackageDescriptorsSearchRequest, GetFeedPackageDescriptorsSearchResponse>, IOptionalPaginationRequest
{
    protected GetFeedPackageDescriptorsSearchRequest()
    {
    }

    public GetFeedPackageDescriptorsSearchRequest(FeedId id, SpaceId? spaceId)
    {
        Id = id;
        SpaceId = spaceId;
    }

    /// <summary>
    /// Optional search text; may be null or empty.
    /// </summary>
    [Optional]
    public string Term { get; set; }

    [Required]
    public FeedId Id { get; set; }

    /// <summary>
    /// The space id, if omitted, the default will be used. This can only be omitted if the server is running in single space mode.
    /// </summary>
    [Required]
    public SpaceId? SpaceId { get; set; }

    [Optional]
    [PaginationSkipDescription]
    [PaginationSkipValidator]
    public int? Skip { get; set; }

    /// <summary>
    /// The page-size description gives 20 as the default when Take is omitted.
    /// </summary>
    [Optional]
    [PaginationTakeDescription(20)]
    [PaginationTakeValidator]
    public int? Take { get; set; }
}

using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Versioning.Semver;

namespace Octopus.Core.Features.Feeds.MessageContracts;

/// <summary>
/// Filtered, optionally paged feed listing.
/// </summary>
[MessageContract]
public class GetFeedsRequest : IRequest<GetFeedsRequest, GetFeedsResponse>, IOptionalPaginationRequest
{
    protected GetFeedsRequest()
    {
    }

    public GetFeedsRequest(SpaceId? spaceId)
    {
        SpaceId = spaceId;
    }

    /// <summary>
    /// Matches part of a name, while Name below matches the whole name.
    /// </summary>
    [Optional]
    public string PartialName { get; set; }

    [Optional]
    public string Name { get; set; }

    [Optional]
    [SwaggerIgnore]
    public SemanticVersion? ClientVersion { get; set; }

    /// <summary>
    /// The space id, if omitted, the default will be used. This can only be omitted if the server is running in single space mode.
    /// </summary>
    [Required]
    public SpaceId? SpaceId { get; set; }

    [PaginationSkipValidator]
    [PaginationSkipDescription]
    [Optional]
    public int? Skip { get; set; }

    [PaginationTakeValidator]
    [PaginationTakeDescription]
    [Optional]
    public int? Take { get; set; }

    /// <summary>
    /// Defaults to an empty array, meaning no filter on feed type.
    /// </summary>
    [Optional]
    public string[] FeedType { get; set; } = [];

    /// <summary>
    /// Defaults to an empty array, meaning no filter on ids.
    /// </summary>
    [Optional]
    public string[] Ids { get; set; } = [];
}

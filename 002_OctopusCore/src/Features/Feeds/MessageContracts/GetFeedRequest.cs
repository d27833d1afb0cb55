using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Versioning.Semver;

namespace Octopus.Core.Features.Feeds.MessageContracts;

/// <summary>
/// Fetches a single feed by id within a space.
/// </summary>
[MessageContract]
public class GetFeedRequest : IRequest<GetFeedRequest, GetFeedResponse>
{
    protected GetFeedRequest()
    {
    }

    public GetFeedRequest(SpaceId? spaceId, FeedId id)
    {
        Id = id;
        SpaceId = spaceId;
    }

    /// <summary>
    /// The space id, if omitted, the default will be used. This can only be omitted if the server is running in single space mode.
    /// </summary>
    [Required]
    public SpaceId? SpaceId { get; set; }

    [Required]
    public FeedId Id { get; set; }

    /// <summary>
    /// Hidden from the generated API description; null when the caller sends no version.
    /// </summary>
    [Optional]
    [SwaggerIgnore]
    public SemanticVersion? ClientVersion { get; set; }
}

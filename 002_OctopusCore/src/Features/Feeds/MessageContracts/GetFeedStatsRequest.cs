using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Feeds.MessageContracts;

/// <summary>
/// Requests usage figures for the space's built-in feed.
/// </summary>
[MessageContract]
public class GetFeedStatsRequest : IRequest<GetFeedStatsRequest, GetFeedStatsResponse>
{
    protected GetFeedStatsRequest()
    {
    }

    public GetFeedStatsRequest(SpaceId? spaceId)
    {
        SpaceId = spaceId;
    }

    /// <summary>
    /// The space id, if omitted, the default will be used. This can only be omitted if the server is running in single space mode.
    /// </summary>
    [Required]
    public SpaceId? SpaceId { get; set; }
}

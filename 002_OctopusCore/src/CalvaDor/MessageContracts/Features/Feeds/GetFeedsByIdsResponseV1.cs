using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Feeds;

/// <summary>
/// The feeds with the ids asked for.
/// </summary>
[MessageContract]
public class GetFeedsByIdsResponseV1
{
    protected GetFeedsByIdsResponseV1()
    {
    }

    public GetFeedsByIdsResponseV1(FeedResource[] feeds)
    {
        Feeds = feeds;
    }

    [Required]
    public FeedResource[] Feeds { get; set; } = default!;
}

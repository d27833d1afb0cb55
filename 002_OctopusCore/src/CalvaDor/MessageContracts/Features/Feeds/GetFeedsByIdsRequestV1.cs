using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Feeds;

/// <summary>
/// Reads the feeds with the ids given; the handler fails unless every id is found.
/// </summary>
[MessageContract]
public class GetFeedsByIdsRequestV1 : IRequest<GetFeedsByIdsRequestV1, GetFeedsByIdsResponseV1>
{
    protected GetFeedsByIdsRequestV1()
    {
    }

    public GetFeedsByIdsRequestV1(FeedId[] feedIds)
    {
        FeedIds = feedIds;
    }

    [Required]
    public FeedId[] FeedIds { get; set; } = default!;
}

/*
 * Returns the single feed asked for by a GetFeedRequest as a FeedResource, supplied through the
 * public constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Feeds;

namespace Octopus.Core.Features.Feeds.MessageContracts;

[MessageContract]
public class GetFeedResponse
{
    protected GetFeedResponse()
    {
    }

    public GetFeedResponse(FeedResource feedResource)
    {
        FeedResource = feedResource;
    }

    [Required]
    public FeedResource FeedResource { get; set; }
}

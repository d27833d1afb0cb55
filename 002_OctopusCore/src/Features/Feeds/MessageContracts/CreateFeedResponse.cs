/*
 * Carries the feed created by a CreateFeedCommand back to the caller; the public constructor sets
 * FeedResource, which is marked as required.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Feeds;

namespace Octopus.Core.Features.Feeds.MessageContracts;

[MessageContract]
public class CreateFeedResponse
{
    protected CreateFeedResponse()
    {
    }

    public CreateFeedResponse(FeedResource feedResource)
    {
        FeedResource = feedResource;
    }

    [Required]
    public FeedResource FeedResource { get; set; }
}

/*
 * Returns a FeedResource to the sender of a modify command; ModifyFeedCommand and the commands
 * derived from it declare this as their response type.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Feeds;

namespace Octopus.Core.Features.Feeds.MessageContracts;

[MessageContract]
public class ModifyFeedResponse
{
    protected ModifyFeedResponse()
    {
    }

    public ModifyFeedResponse(FeedResource feedResource)
    {
        FeedResource = feedResource;
    }

    [Required]
    public FeedResource FeedResource { get; set; }
}

/*
 * Returns every feed for a GetAllFeedsRequest as a plain array with no paging wrapper, set through
 * the public constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Feeds;

namespace Octopus.Core.Features.Feeds.MessageContracts;

[MessageContract]
public class GetAllFeedsResponse
{
    protected GetAllFeedsResponse()
    {
    }

    public GetAllFeedsResponse(FeedResource[] allFeeds)
    {
        AllFeeds = allFeeds;
    }

    [Required]
    public FeedResource[] AllFeeds { get; set; }
}

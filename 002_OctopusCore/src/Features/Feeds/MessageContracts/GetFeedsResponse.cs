/*
 * Answers a GetFeedsRequest, which carries name, type, id and paging options, with the feeds in a
 * ResourceCollection of FeedResource.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Feeds;

namespace Octopus.Core.Features.Feeds.MessageContracts;

[MessageContract]
public class GetFeedsResponse
{
    protected GetFeedsResponse()
    {
    }

    public GetFeedsResponse(ResourceCollection<FeedResource> feeds)
    {
        Feeds = feeds;
    }

    [Required]
    public ResourceCollection<FeedResource> Feeds { get; set; }
}

/*
 * Command that asks for one feed, identified by Id within a space, to be deleted; it is answered
 * with an empty DeleteFeedResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Feeds.MessageContracts;

[MessageContract]
public class DeleteFeedCommand : ICommand<DeleteFeedCommand, DeleteFeedResponse>
{
    protected DeleteFeedCommand()
    {
    }

    public DeleteFeedCommand(SpaceId? spaceId, FeedId id)
    {
        Id = id;
        SpaceId = spaceId;
    }

    /// <summary>
    /// Marked required even though nullable; the constructor passes a null space through unchanged.
    /// </summary>
    [Required]
    public SpaceId? SpaceId { get; set; }

    [Required]
    public FeedId Id { get; set; }
}

/*
 * Handles the command to modify an Octopus project feed. It builds an OctopusProjectFeedResource
 * from the command, applies it through FeedUpdateHelper.UpdateFeed, and returns the updated feed
 * in a ModifyFeedResponse.
 */
using Octopus.Core.Features.Feeds.MessageContracts;
using Octopus.Core.Features.Feeds.MessageContracts.ModifyFeed;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Feeds;

namespace Octopus.Core.Features.Feeds.ModifyFeed;

public class ModifyOctopusProjectFeedCommandHandler(
    FeedUpdateHelper feedUpdateHelper)
    : IHandleCommand<ModifyOctopusProjectFeedCommand, ModifyFeedResponse>
{
    public async Task<ModifyFeedResponse> Handle(ModifyOctopusProjectFeedCommand command, CancellationToken cancellationToken)
    {
        var resource = MapCommandToNewFeedResource(command);
        var updatedFeed = await feedUpdateHelper.UpdateFeed(resource, cancellationToken);
        return new ModifyFeedResponse(updatedFeed);
    }

    static FeedResource MapCommandToNewFeedResource(ModifyOctopusProjectFeedCommand command)
    {
        // Only Id, Name, Slug and SpaceId are mapped, because this resource carries no URI,
        // credentials or retry settings.
        return new Resources.OctopusProjectFeedResource
        {
            Id = command.Id.Value,
            Name = command.Name,
            Slug = command.Slug,
            SpaceId = command.SpaceId
        };
    }
}

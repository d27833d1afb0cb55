/*
 * Handles the command to modify a Helm feed. It builds a HelmFeedResource from the command,
 * applies it through FeedUpdateHelper.UpdateFeed, and returns the updated feed in a
 * ModifyFeedResponse.
 */
using Octopus.Core.Features.Feeds.MessageContracts;
using Octopus.Core.Features.Feeds.MessageContracts.ModifyFeed;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Feeds;

namespace Octopus.Core.Features.Feeds.ModifyFeed;

public class ModifyHelmFeedCommandHandler(
    FeedUpdateHelper feedUpdateHelper)
    : IHandleCommand<ModifyHelmFeedCommand, ModifyFeedResponse>
{
    public async Task<ModifyFeedResponse> Handle(ModifyHelmFeedCommand command, CancellationToken cancellationToken)
    {
        var resource = MapCommandToNewFeedResource(command);
        var updatedFeed = await feedUpdateHelper.UpdateFeed(resource, cancellationToken);
        return new ModifyFeedResponse(updatedFeed);
    }

    static FeedResource MapCommandToNewFeedResource(ModifyHelmFeedCommand command)
    {
        // No download retry settings are mapped for this feed type. A null or empty FeedUri
        // becomes an empty string, and credentials are copied as given.
        return new Resources.HelmFeedResource
        {
            Id = command.Id.ToString(),
            FeedUri = !string.IsNullOrEmpty(command.FeedUri) ? command.FeedUri : string.Empty,
            Name = command.Name,
            Password = command.Password,
            Slug = command.Slug,
            SpaceId = command.SpaceId,
            Username = command.Username
        };
    }
}

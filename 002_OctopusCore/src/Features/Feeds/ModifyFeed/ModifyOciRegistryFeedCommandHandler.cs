/*
 * Handles the command to modify an OCI registry feed. It builds an OciRegistryFeedResource from
 * the command, applies it through FeedUpdateHelper.UpdateFeed, and returns the updated feed in a
 * ModifyFeedResponse.
 */
using Octopus.Core.Features.Feeds.MessageContracts;
using Octopus.Core.Features.Feeds.MessageContracts.ModifyFeed;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Feeds;

namespace Octopus.Core.Features.Feeds.ModifyFeed;

public class ModifyOciRegistryFeedCommandHandler(
    FeedUpdateHelper feedUpdateHelper)
    : IHandleCommand<ModifyOciRegistryFeedCommand, ModifyFeedResponse>
{
    public async Task<ModifyFeedResponse> Handle(ModifyOciRegistryFeedCommand command, CancellationToken cancellationToken)
    {
        var resource = MapCommandToNewFeedResource(command);
        var updatedFeed = await feedUpdateHelper.UpdateFeed(resource, cancellationToken);
        return new ModifyFeedResponse(updatedFeed);
    }

    static FeedResource MapCommandToNewFeedResource(ModifyOciRegistryFeedCommand command)
    {
        // Only the URI, name, credentials, slug and space are mapped. A null or empty FeedUri
        // becomes an empty string, and Username and Password are copied as given.
        return new Resources.OciRegistryFeedResource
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

/*
 * Handles the command to modify a Maven feed. It builds a MavenFeedResource from the command,
 * applies it through FeedUpdateHelper.UpdateFeed, and returns the updated feed in a
 * ModifyFeedResponse.
 */
using Octopus.Core.Features.Feeds.MessageContracts;
using Octopus.Core.Features.Feeds.MessageContracts.ModifyFeed;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Feeds;

namespace Octopus.Core.Features.Feeds.ModifyFeed;

public class ModifyMavenFeedCommandHandler(
    FeedUpdateHelper feedUpdateHelper)
    : IHandleCommand<ModifyMavenFeedCommand, ModifyFeedResponse>
{
    public async Task<ModifyFeedResponse> Handle(ModifyMavenFeedCommand command, CancellationToken cancellationToken)
    {
        var resource = MapCommandToNewFeedResource(command);
        var updatedFeed = await feedUpdateHelper.UpdateFeed(resource, cancellationToken);
        return new ModifyFeedResponse(updatedFeed);
    }

    static FeedResource MapCommandToNewFeedResource(ModifyMavenFeedCommand command)
    {
        // FeedUri is normalised so that null and empty both become an empty string. The retry
        // count, backoff seconds and credentials are copied directly from the command.
        return new Resources.MavenFeedResource
        {
            Id = command.Id.ToString(),
            DownloadAttempts = command.DownloadAttempts,
            DownloadRetryBackoffSeconds = command.DownloadRetryBackoffSeconds,
            FeedUri = !string.IsNullOrEmpty(command.FeedUri) ? command.FeedUri : string.Empty,
            Name = command.Name,
            Password = command.Password,
            Slug = command.Slug,
            SpaceId = command.SpaceId,
            Username = command.Username
        };
    }
}

/*
 * Handles the command to modify an npm feed. It builds an NpmFeedResource from the command,
 * applies it through FeedUpdateHelper.UpdateFeed, and returns the updated feed in a
 * ModifyFeedResponse.
 */
using Octopus.Core.Features.Feeds.MessageContracts;
using Octopus.Core.Features.Feeds.MessageContracts.ModifyFeed;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Feeds;

namespace Octopus.Core.Features.Feeds.ModifyFeed;

public class ModifyNpmFeedCommandHandler(
    FeedUpdateHelper feedUpdateHelper)
    : IHandleCommand<ModifyNpmFeedCommand, ModifyFeedResponse>
{
    public async Task<ModifyFeedResponse> Handle(ModifyNpmFeedCommand command, CancellationToken cancellationToken)
    {
        var resource = MapCommandToNewFeedResource(command);
        var updatedFeed = await feedUpdateHelper.UpdateFeed(resource, cancellationToken);
        return new ModifyFeedResponse(updatedFeed);
    }

    static FeedResource MapCommandToNewFeedResource(ModifyNpmFeedCommand command)
    {
        // FeedUri is normalised so that null and empty both become an empty string. The retry
        // count, backoff seconds and credentials are copied directly from the command.
        return new Resources.NpmFeedResource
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

/*
 * Handles the command to modify a Google Cloud Storage feed. It maps the command onto a new
 * GcsStorageFeedResource, sends that through FeedUpdateHelper.UpdateFeed, and returns the result
 * in a ModifyFeedResponse.
 */
using Octopus.Core.Features.Feeds.MessageContracts;
using Octopus.Core.Features.Feeds.MessageContracts.ModifyFeed;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Feeds;

namespace Octopus.Core.Features.Feeds.ModifyFeed;

public class ModifyGcsStorageFeedCommandHandler(
    FeedUpdateHelper feedUpdateHelper)
    : IHandleCommand<ModifyGcsStorageFeedCommand, ModifyFeedResponse>
{
    public async Task<ModifyFeedResponse> Handle(ModifyGcsStorageFeedCommand command, CancellationToken cancellationToken)
    {
        var resource = MapCommandToNewFeedResource(command);
        var updatedFeed = await feedUpdateHelper.UpdateFeed(resource, cancellationToken);
        return new ModifyFeedResponse(updatedFeed);
    }

    static FeedResource MapCommandToNewFeedResource(ModifyGcsStorageFeedCommand command)
    {
        // Both authentication inputs are copied as given, the service account key settings and
        // OidcAuthentication, and no choice between them is made here. Id comes from
        // command.Id.Value rather than ToString.
        return new Resources.GcsStorageFeedResource
        {
            Id = command.Id.Value,
            UseServiceAccountKey = command.UseServiceAccountKey,
            ServiceAccountJsonKey = command.ServiceAccountJsonKey,
            Project = command.Project,
            OidcAuthentication = command.OidcAuthentication,
            DownloadAttempts = command.DownloadAttempts,
            DownloadRetryBackoffSeconds = command.DownloadRetryBackoffSeconds,
            Name = command.Name,
            Slug = command.Slug,
            SpaceId = command.SpaceId
        };
    }
}

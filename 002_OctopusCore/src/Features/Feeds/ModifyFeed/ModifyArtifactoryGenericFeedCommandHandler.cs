/*
 * Handles the command to modify an Artifactory generic feed. Handle maps the command onto a new
 * ArtifactoryGenericFeedResource, passes it to FeedUpdateHelper.UpdateFeed, and wraps the returned
 * feed in a ModifyFeedResponse. The resource is built only from the command, so every field it
 * carries comes from the caller.
 */
using Octopus.Core.Features.Feeds.MessageContracts;
using Octopus.Core.Features.Feeds.MessageContracts.ModifyFeed;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Feeds;

namespace Octopus.Core.Features.Feeds.ModifyFeed;

public class ModifyArtifactoryGenericFeedCommandHandler(
    FeedUpdateHelper feedUpdateHelper)
    : IHandleCommand<ModifyArtifactoryGenericFeedCommand, ModifyFeedResponse>
{
    public async Task<ModifyFeedResponse> Handle(ModifyArtifactoryGenericFeedCommand command, CancellationToken cancellationToken)
    {
        var resource = MapCommandToNewFeedResource(command);
        var updatedFeed = await feedUpdateHelper.UpdateFeed(resource, cancellationToken);
        return new ModifyFeedResponse(updatedFeed);
    }

    static FeedResource MapCommandToNewFeedResource(ModifyArtifactoryGenericFeedCommand command)
    { 
        // FeedUri and Repository turn null into an empty string, so a command with Repository null
        // yields "", while any non-empty value passes through unchanged. LayoutRegex, Password and
        // Username are copied as given, nulls included.
        return new Resources.ArtifactoryGenericFeedResource
        {
            Id = command.Id.ToString(),
            FeedUri = !string.IsNullOrEmpty(command.FeedUri) ? command.FeedUri : string.Empty,
            Repository = !string.IsNullOrEmpty(command.Repository) ? command.Repository : string.Empty,
            Name = command.Name,
            LayoutRegex = command.LayoutRegex,
            Password = command.Password,
            Username = command.Username,
            Slug = command.Slug,
            SpaceId = command.SpaceId
        };
    }
}

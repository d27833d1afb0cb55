/*
 * Handles the command to modify an S3 feed. It builds an S3FeedResource from the command, applies
 * it through FeedUpdateHelper.UpdateFeed, and returns the updated feed in a ModifyFeedResponse.
 */
using Octopus.Core.Features.Feeds.MessageContracts;
using Octopus.Core.Features.Feeds.MessageContracts.ModifyFeed;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Feeds;

namespace Octopus.Core.Features.Feeds.ModifyFeed;

public class ModifyS3FeedCommandHandler(
    FeedUpdateHelper feedUpdateHelper)
    : IHandleCommand<ModifyS3FeedCommand, ModifyFeedResponse>
{
    public async Task<ModifyFeedResponse> Handle(ModifyS3FeedCommand command, CancellationToken cancellationToken)
    {
        var resource = MapCommandToNewFeedResource(command);
        var updatedFeed = await feedUpdateHelper.UpdateFeed(resource, cancellationToken);
        return new ModifyFeedResponse(updatedFeed);
    }

    static FeedResource MapCommandToNewFeedResource(ModifyS3FeedCommand command)
    {
        // AccessKey is trimmed, so " abc " becomes "abc" and null stays null. SecretKey, Region
        // and the machine-credential flag are copied without change.
        return new Resources.S3FeedResource
        {
            Id = command.Id.Value,
            UseMachineCredentials = command.UseMachineCredentials,
            AccessKey = command.AccessKey?.Trim(),
            SecretKey = command.SecretKey,
            Name = command.Name,
            Region = command.Region,
            Slug = command.Slug,
            SpaceId = command.SpaceId
        };
    }
}

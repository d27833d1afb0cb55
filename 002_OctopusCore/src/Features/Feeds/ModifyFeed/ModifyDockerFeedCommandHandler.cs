/*
 * Handles the command to modify a container registry feed of type Docker, Azure Container Registry
 * or Google Container Registry. Handle reads the stored feed to decide whether the command's
 * ApiVersion can be kept. It then picks a resource type from the command's FeedType, sends it to
 * FeedUpdateHelper.UpdateFeed, and wraps the result in a ModifyFeedResponse. All three builders
 * copy the same connection, retry and credential fields. The Azure and Google builders add OIDC
 * settings only when the command is the matching derived command type.
 */
using Octopus.Core.Features.Feeds.MessageContracts;
using Octopus.Core.Features.Feeds.MessageContracts.ModifyFeed;
using Octopus.Core.Model.Docker;
using Octopus.Core.Packages;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Feeds;

namespace Octopus.Core.Features.Feeds.ModifyFeed;

public class ModifyDockerFeedCommandHandler(
    IDocumentStore<Core.Model.Feeds.Feed, string> documentStore,
    FeedUpdateHelper feedUpdateHelper)
    : IHandleCommand<ModifyDockerFeedCommand, ModifyFeedResponse>
{
    public async Task<ModifyFeedResponse> Handle(ModifyDockerFeedCommand command, CancellationToken cancellationToken)
    {
        // The stored feed is cast to DockerFeed. If nothing is found or it is another type,
        // feed?.FeedUri is null, the Equals check fails and ApiVersion is cleared. ApiVersion
        // survives only when the command's FeedUri equals the stored FeedUri exactly.
        var feed = await documentStore.GetAsync(command.Id.ToString(), cancellationToken) as DockerFeed;
        if (!command.FeedUri.Equals(feed?.FeedUri))
            command.ApiVersion = null;

        // Mapping must come after the ApiVersion reset, because each builder copies
        // command.ApiVersion into the resource.
        var resource = MapCommandToNewFeedResource(command);
        var updatedFeed = await feedUpdateHelper.UpdateFeed(resource, cancellationToken);
        return new ModifyFeedResponse(updatedFeed);
    }

    static FeedResource MapCommandToNewFeedResource(ModifyDockerFeedCommand command)
    {
        // Any FeedType other than Docker, AzureContainerRegistry or GoogleContainerRegistry throws
        // here, before UpdateFeed is reached.
        return command.FeedType switch
        {
            FeedType.Docker => CreateDockerFeedResource(command),
            FeedType.AzureContainerRegistry => CreateAzureContainerRegistryFeedResource(command),
            FeedType.GoogleContainerRegistry => CreateGoogleContainerRegistryFeedResource(command),
            _ => throw new Exception("not supported")
        };
    }

    private static FeedResource CreateDockerFeedResource(ModifyDockerFeedCommand command)
    {
        return new Resources.DockerFeedResource
        {
            Id = command.Id.ToString(),
            DownloadAttempts = command.DownloadAttempts,
            DownloadRetryBackoffSeconds = command.DownloadRetryBackoffSeconds,
            ApiVersion = command.ApiVersion,
            FeedUri = !string.IsNullOrEmpty(command.FeedUri) ? command.FeedUri : string.Empty,
            Name = command.Name,
            Password = command.Password,
            RegistryPath = command.RegistryPath,
            Slug = command.Slug,
            SpaceId = command.SpaceId,
            Username = command.Username,
        };
    }

    /// <summary>
    /// OidcAuthentication is taken only from a ModifyAzureContainerRegistryFeedCommand. A plain
    /// ModifyDockerFeedCommand whose FeedType is AzureContainerRegistry produces a resource with
    /// OidcAuthentication null.
    /// </summary>
    private static FeedResource CreateAzureContainerRegistryFeedResource(ModifyDockerFeedCommand command)
    {
        return new Resources.AzureContainerRegistryFeedResource
        {
            Id = command.Id.ToString(),
            DownloadAttempts = command.DownloadAttempts,
            DownloadRetryBackoffSeconds = command.DownloadRetryBackoffSeconds,
            ApiVersion = command.ApiVersion,
            FeedUri = !string.IsNullOrEmpty(command.FeedUri) ? command.FeedUri : string.Empty,
            Name = command.Name,
            Password = command.Password,
            RegistryPath = command.RegistryPath,
            Slug = command.Slug,
            SpaceId = command.SpaceId,
            Username = command.Username,
            OidcAuthentication = command is ModifyAzureContainerRegistryFeedCommand azureCommand ? azureCommand.OidcAuthentication : null
        };
    }
    
    /// <summary>
    /// The same rule applies here: only a ModifyGoogleContainerRegistryFeedCommand contributes
    /// OidcAuthentication, and every other command leaves it null.
    /// </summary>
    private static FeedResource CreateGoogleContainerRegistryFeedResource(ModifyDockerFeedCommand command)
    {
        return new Resources.GoogleContainerRegistryFeedResource
        {
            Id = command.Id.ToString(),
            DownloadAttempts = command.DownloadAttempts,
            DownloadRetryBackoffSeconds = command.DownloadRetryBackoffSeconds,
            ApiVersion = command.ApiVersion,
            FeedUri = !string.IsNullOrEmpty(command.FeedUri) ? command.FeedUri : string.Empty,
            Name = command.Name,
            Password = command.Password,
            RegistryPath = command.RegistryPath,
            Slug = command.Slug,
            SpaceId = command.SpaceId,
            Username = command.Username,
            OidcAuthentication = command is ModifyGoogleContainerRegistryFeedCommand googleCommand ? googleCommand.OidcAuthentication : null
        };
    }
}

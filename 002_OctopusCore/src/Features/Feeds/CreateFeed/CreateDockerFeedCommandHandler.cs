/*
 * Creates a container-registry feed (plain Docker, Azure Container Registry or Google Container
 * Registry) from a create command and stores it. Handle first allocates an id, then
 * MapCommandToModel builds the feed with that id, picks a slug and applies the shared registry
 * settings; only then is the feed added and converted to the response resource. The two local
 * factory functions use the command, id and slug captured from MapCommandToModel.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Feeds.MessageContracts.CreateFeed;
using Octopus.Core.Features.Feeds.MessageContracts;
using Octopus.Core.Features.Feeds.Mapping;
using Octopus.Core.Model.Docker;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using Octopus.Data.Model;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Feeds;
using Octopus.Core.Packages;

namespace Octopus.Core.Features.Feeds.CreateFeed
{
    public class CreateDockerFeedCommandHandler : IHandleCommand<CreateDockerFeedCommand, CreateFeedResponse>
    {
        readonly IDocumentStore<Feed, string> documentStore;
        readonly ISlugProvider<Feed, string> slugProvider;

        public CreateDockerFeedCommandHandler(IDocumentStore<Feed, string> documentStore, ISlugProvider<Feed, string> slugProvider)
        {
            this.documentStore = documentStore;
            this.slugProvider = slugProvider;
        }

        public async Task<CreateFeedResponse> Handle(CreateDockerFeedCommand command, CancellationToken cancellationToken)
        {
            // The id is allocated before mapping because it goes into the feed's constructor;
            // nothing is stored until Add below.
            var newId = await documentStore.AllocateId(cancellationToken);
            var newFeed = await MapCommandToModel(command, newId.ToFeedId(), cancellationToken);

            await documentStore.Add(newFeed, cancellationToken);

            return new CreateFeedResponse(newFeed.ToFeedResource());
        }

        async Task<Feed> MapCommandToModel(CreateDockerFeedCommand command, FeedId feedId, CancellationToken cancellationToken)
        {
            // An explicit slug is kept as given; a null or empty one is derived from the name,
            // scoped to the command's space.
            var slug = string.IsNullOrEmpty(command.Slug) ? await slugProvider.DeriveSlugFromName(command.Name, SlugScoping.ForSpace<Feed>(command.SpaceId), cancellationToken) : command.Slug;
            // Every branch yields a DockerFeed or a subtype, so the settings below apply to all
            // three kinds; any other FeedType throws before anything is stored.
            DockerFeed feed = command.FeedType switch
            {
                FeedType.Docker => new DockerFeed(command.SpaceId, feedId, command.Name, slug),
                FeedType.AzureContainerRegistry => CreateAzureContainerRegistryFeed(),
                FeedType.GoogleContainerRegistry => CreateGoogleContainerRegistryFeed(),
                _ => throw new ArgumentOutOfRangeException($"{command.FeedType} is not a supported container feed type.")
            };

            feed.ChangeDownloadAttempts(command.DownloadAttempts);
            feed.ChangeDownloadRetryBackoffSeconds(command.DownloadRetryBackoffSeconds);
            // Null text values are stored as empty strings, while a null or empty new password
            // becomes null rather than an empty sensitive string.
            feed.ChangeApiVersion(command.ApiVersion ?? string.Empty);
            feed.ChangeFeedUri(!string.IsNullOrEmpty(command.FeedUri) ? command.FeedUri : string.Empty);
            feed.ChangePassword(string.IsNullOrEmpty(command.Password?.NewValue) ? null : command.Password?.NewValue.ToSensitiveString());
            feed.ChangeRegistryPath(command.RegistryPath ?? string.Empty);
            feed.ChangeUsername(command.Username ?? string.Empty);

            return feed;

            AzureContainerRegistryFeed CreateAzureContainerRegistryFeed()
            {
                var x = new AzureContainerRegistryFeed(command.SpaceId, feedId, command.Name, slug);
                // OIDC is set only when Username is empty and the command is the Azure-specific
                // type; acrCommand is definitely assigned only when both tests fail, which is the
                // branch that reads it. Example: Username "svc" gives null OIDC even for an ACR
                // command. Missing OIDC fields default to empty strings or an empty key list,
                // while Audience may stay null.
                x.ChangeOidcDetails(!string.IsNullOrEmpty(command.Username) || command is not CreateAzureContainerRegistryFeedCommand acrCommand
                    ? null
                    : new AcrOidcFeedAuthentication
                    {
                        Audience = acrCommand.OidcAuthentication?.Audience,
                        ClientId = acrCommand.OidcAuthentication?.ClientId ?? string.Empty,
                        TenantId = acrCommand.OidcAuthentication?.TenantId ?? string.Empty,
                        SubjectKeys = acrCommand.OidcAuthentication?.SubjectKeys ?? []
                    });
                return x;
            }

            GoogleContainerRegistryFeed CreateGoogleContainerRegistryFeed()
            {
                var x = new GoogleContainerRegistryFeed(command.SpaceId, feedId, command.Name, slug);
                // Here a supplied password, not a username, turns OIDC off: a Password with
                // HasValue true, or a non-Google command, yields null.
                x.ChangeOidcDetails(command.Password is { HasValue: true } || command is not CreateGoogleContainerRegistryFeedCommand gcrCommand
                    ? null
                    : new GoogleOidcFeedAuthentication
                    {
                        Audience = gcrCommand.OidcAuthentication?.Audience,
                        SubjectKeys = gcrCommand.OidcAuthentication?.SubjectKeys ?? []
                    });
                return x;
            }
        }
    }
}

/*
 * Creates a NuGet feed from a command: it allocates a feed id, builds a NuGetFeed, stores it and
 * returns it as a feed resource. This handler also reads the singleton features configuration. Its
 * local-or-SMB-path setting is passed into the combined URI and credentials change, so that call
 * receives the setting as it stands when the feed is created.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Feeds.MessageContracts;
using Octopus.Core.Features.Feeds.MessageContracts.CreateFeed;
using Octopus.Core.Features.Feeds.Mapping;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Features;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Feeds;

namespace Octopus.Core.Features.Feeds.CreateFeed
{
    public class CreateNugetFeedCommandHandler : IHandleCommand<CreateNugetFeedCommand, CreateFeedResponse>
    {
        readonly IDocumentStore<Model.Feeds.Feed, string> documentStore;
        readonly ISlugProvider<Model.Feeds.Feed, string> slugProvider;
        /// <summary>
        /// Read-only store used only to fetch the FeaturesConfiguration singleton.
        /// </summary>
        readonly IReadOnlyDocumentStore<FeaturesConfiguration, string> featureConfigurationDocumentStore;

        public CreateNugetFeedCommandHandler(
            IDocumentStore<Model.Feeds.Feed, string> documentStore,
            ISlugProvider<Model.Feeds.Feed, string> slugProvider,
            IReadOnlyDocumentStore<FeaturesConfiguration, string> featureConfigurationDocumentStore)
        {
            this.documentStore = documentStore;
            this.slugProvider = slugProvider;
            this.featureConfigurationDocumentStore = featureConfigurationDocumentStore;
        }

        public async Task<CreateFeedResponse> Handle(CreateNugetFeedCommand command, CancellationToken cancellationToken)
        {
            var nextId = await documentStore.AllocateId(cancellationToken);
            Model.Feeds.Feed newFeed = await MapCommandToModel(command, nextId.ToFeedId(), cancellationToken);

            await documentStore.Add(newFeed, cancellationToken);

            return new CreateFeedResponse(newFeed.ToFeedResource());
        }

        async Task<Model.Feeds.Feed> MapCommandToModel(CreateNugetFeedCommand command, FeedId feedId, CancellationToken cancellationToken)
        {
            var slug = string.IsNullOrEmpty(command.Slug)
                ? await slugProvider.DeriveSlugFromName(command.Name, SlugScoping.ForSpace<Model.Feeds.Feed>(command.SpaceId), cancellationToken)
                : command.Slug;

            var feed = new NuGetFeed(command.SpaceId, feedId, command.Name, slug, command.FeedUri);

            // Fetched on each call rather than held by the handler.
            var featuresConfiguration = await featureConfigurationDocumentStore.GetAsync(FeaturesConfiguration.SingletonId, cancellationToken);
            // Username and password go in unmodified, null or not; unlike the Maven and npm
            // handlers, they are not turned into empty strings or null here.
            feed.ChangeUriAndCredentials(command.FeedUri, command.Username, command.Password?.NewValue, featuresConfiguration.IsConfigureFeedsWithLocalOrSmbPathsEnabled);

            feed.ChangeDownloadAttempts(command.DownloadAttempts);
            // The command's seconds are converted to a TimeSpan, so 30 becomes a 30-second
            // backoff.
            feed.ChangeDownloadRetryBackoff(TimeSpan.FromSeconds(command.DownloadRetryBackoffSeconds));
            feed.ChangeEnhancedMode(command.EnhancedMode);

            return feed;
        }
    }
}

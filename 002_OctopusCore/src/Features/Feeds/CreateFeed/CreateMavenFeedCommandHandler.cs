/*
 * Handles a command to create a Maven feed. It allocates a new id from the feed document store,
 * builds a MavenFeed from the command, stores it and returns it converted to a feed resource. When
 * the command has no slug, mapping derives one from the name within the command's space. Missing
 * username, password and URI values are normalised before they are set.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Feeds.MessageContracts;
using Octopus.Core.Features.Feeds.MessageContracts.CreateFeed;
using Octopus.Core.Features.Feeds.Mapping;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Maven;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using Octopus.Data.Model;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Feeds;

namespace Octopus.Core.Features.Feeds.CreateFeed
{
    public class CreateMavenFeedCommandHandler : IHandleCommand<CreateMavenFeedCommand, CreateFeedResponse>
    {
        readonly IDocumentStore<Model.Feeds.Feed, string> documentStore;
        readonly ISlugProvider<Model.Feeds.Feed, string> slugProvider;

        public CreateMavenFeedCommandHandler(IDocumentStore<Model.Feeds.Feed, string> documentStore, ISlugProvider<Model.Feeds.Feed, string> slugProvider)
        {
            this.documentStore = documentStore;
            this.slugProvider = slugProvider;
        }

        public async Task<CreateFeedResponse> Handle(CreateMavenFeedCommand command, CancellationToken cancellationToken)
        {
            // The id is taken first because the feed is constructed with it; if slug derivation
            // throws, Add is never reached.
            var nextId = await documentStore.AllocateId(cancellationToken);
            Model.Feeds.Feed newFeed = await MapCommandToModel(command, nextId.ToFeedId(), cancellationToken);

            await documentStore.Add(newFeed, cancellationToken);

            return new CreateFeedResponse(newFeed.ToFeedResource());
        }

        async Task<Model.Feeds.Feed> MapCommandToModel(CreateMavenFeedCommand command, FeedId feedId, CancellationToken cancellationToken)
        {
            var slug = string.IsNullOrEmpty(command.Slug)
                ? await slugProvider.DeriveSlugFromName(command.Name, SlugScoping.ForSpace<Model.Feeds.Feed>(command.SpaceId), cancellationToken)
                : command.Slug;

            var feed = new MavenFeed(command.SpaceId, feedId, command.Name, slug, command.FeedUri);
            // A null username is stored as an empty string.
            feed.ChangeUsername(command.Username ?? string.Empty);

            // A null or empty password becomes null; otherwise the new value is wrapped as a
            // sensitive string.
            feed.ChangePassword(string.IsNullOrEmpty(command.Password?.NewValue) ? null : command.Password?.NewValue.ToSensitiveString());
            // The constructor already received the raw URI; this call replaces a null URI with an
            // empty string.
            feed.ChangeFeedUri(!string.IsNullOrEmpty(command.FeedUri) ? command.FeedUri : string.Empty);
            feed.ChangeDownloadAttempts(command.DownloadAttempts);
            feed.ChangeDownloadRetryBackoff(command.DownloadRetryBackoffSeconds);

            return feed;
        }
    }
}

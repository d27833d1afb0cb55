/*
 * Creates an npm feed from a command by allocating an id, mapping the command to an NpmFeed,
 * adding it to the document store and returning it as a feed resource. If the command carries no
 * slug, one is derived from the name within the command's space.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Feeds.MessageContracts;
using Octopus.Core.Features.Feeds.MessageContracts.CreateFeed;
using Octopus.Core.Features.Feeds.Mapping;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Npm;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using Octopus.Data.Model;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Feeds;

namespace Octopus.Core.Features.Feeds.CreateFeed
{
    public class CreateNpmFeedCommandHandler : IHandleCommand<CreateNpmFeedCommand, CreateFeedResponse>
    {
        readonly IDocumentStore<Model.Feeds.Feed, string> documentStore;
        readonly ISlugProvider<Model.Feeds.Feed, string> slugProvider;

        public CreateNpmFeedCommandHandler(IDocumentStore<Model.Feeds.Feed, string> documentStore, ISlugProvider<Model.Feeds.Feed, string> slugProvider)
        {
            this.documentStore = documentStore;
            this.slugProvider = slugProvider;
        }

        public async Task<CreateFeedResponse> Handle(CreateNpmFeedCommand command, CancellationToken cancellationToken)
        {
            var nextId = await documentStore.AllocateId(cancellationToken);
            Model.Feeds.Feed newFeed = await MapCommandToModel(command, nextId.ToFeedId(), cancellationToken);

            await documentStore.Add(newFeed, cancellationToken);

            return new CreateFeedResponse(newFeed.ToFeedResource());
        }

        async Task<Model.Feeds.Feed> MapCommandToModel(CreateNpmFeedCommand command, FeedId feedId, CancellationToken cancellationToken)
        {
            // Only a null or empty slug triggers derivation; a supplied slug is used exactly as
            // given.
            var slug = string.IsNullOrEmpty(command.Slug)
                ? await slugProvider.DeriveSlugFromName(command.Name, SlugScoping.ForSpace<Model.Feeds.Feed>(command.SpaceId), cancellationToken)
                : command.Slug;

            var feed = new NpmFeed(command.SpaceId, feedId, command.Name, slug, command.FeedUri);
            // Username falls back to an empty string when the command omits it.
            feed.ChangeUsername(command.Username ?? string.Empty);

            // An empty password is treated the same as an absent one, and null is passed.
            feed.ChangePassword(string.IsNullOrEmpty(command.Password?.NewValue) ? null : command.Password?.NewValue.ToSensitiveString());
            feed.ChangeFeedUri(!string.IsNullOrEmpty(command.FeedUri) ? command.FeedUri : string.Empty);
            feed.ChangeDownloadAttempts(command.DownloadAttempts);
            // The retry backoff is passed through as the command's seconds value, with no
            // conversion here.
            feed.ChangeDownloadRetryBackoff(command.DownloadRetryBackoffSeconds);

            return feed;
        }
    }
}

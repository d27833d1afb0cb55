/*
 * Creates an OCI registry feed from a command: it allocates a feed id, maps the command to an
 * OciRegistryFeed, stores it and returns it as a feed resource. Only name, slug, URI and
 * credentials are mapped; this handler sets no download attempt or backoff values.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Feeds.MessageContracts;
using Octopus.Core.Features.Feeds.MessageContracts.CreateFeed;
using Octopus.Core.Features.Feeds.Mapping;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Oci;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using Octopus.Data.Model;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Feeds;

namespace Octopus.Core.Features.Feeds.CreateFeed
{
    public class CreateOciRegistryFeedCommandHandler : IHandleCommand<CreateOciRegistryFeedCommand, CreateFeedResponse>
    {
        readonly IDocumentStore<Model.Feeds.Feed, string> documentStore;
        readonly ISlugProvider<Model.Feeds.Feed, string> slugProvider;

        public CreateOciRegistryFeedCommandHandler(IDocumentStore<Model.Feeds.Feed, string> documentStore, ISlugProvider<Model.Feeds.Feed, string> slugProvider)
        {
            this.documentStore = documentStore;
            this.slugProvider = slugProvider;
        }

        public async Task<CreateFeedResponse> Handle(CreateOciRegistryFeedCommand command, CancellationToken cancellationToken)
        {
            var nextId = await documentStore.AllocateId(cancellationToken);
            Model.Feeds.Feed newFeed = await MapCommandToModel(command, nextId.ToFeedId(), cancellationToken);

            await documentStore.Add(newFeed, cancellationToken);

            return new CreateFeedResponse(newFeed.ToFeedResource());
        }

        async Task<Model.Feeds.Feed> MapCommandToModel(CreateOciRegistryFeedCommand command, FeedId feedId, CancellationToken cancellationToken)
        {
            // When the command has no slug, one is derived from the name within the command's
            // space; a supplied slug is kept as given.
            var slug = string.IsNullOrEmpty(command.Slug)
                ? await slugProvider.DeriveSlugFromName(command.Name, SlugScoping.ForSpace<Model.Feeds.Feed>(command.SpaceId), cancellationToken)
                : command.Slug;

            // The URI is not a constructor argument here, so the next call sets it, turning a null
            // into an empty string.
            var feed = new OciRegistryFeed(command.SpaceId, feedId, command.Name, slug);
            feed.ChangeFeedUri(!string.IsNullOrEmpty(command.FeedUri) ? command.FeedUri : string.Empty);
            feed.ChangeUsername(command.Username ?? string.Empty);

            // The password is null when it is empty or absent; otherwise it is wrapped as a
            // sensitive string.
            feed.ChangePassword(string.IsNullOrEmpty(command.Password?.NewValue) ? null : command.Password?.NewValue.ToSensitiveString());

            return feed;
        }
    }
}

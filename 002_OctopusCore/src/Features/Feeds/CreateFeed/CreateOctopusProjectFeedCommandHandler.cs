/*
 * Creates an Octopus project feed from a command by allocating an id, constructing an
 * OctopusProjectFeed from the space, id, name and slug, storing it and returning it as a feed
 * resource. No URI, credentials or download settings are taken from the command.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Feeds.MessageContracts;
using Octopus.Core.Features.Feeds.MessageContracts.CreateFeed;
using Octopus.Core.Features.Feeds.Mapping;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Feeds;

namespace Octopus.Core.Features.Feeds.CreateFeed
{
    public class CreateOctopusProjectFeedCommandHandler : IHandleCommand<CreateOctopusProjectFeedCommand, CreateFeedResponse>
    {
        readonly IDocumentStore<Model.Feeds.Feed, string> documentStore;
        readonly ISlugProvider<Model.Feeds.Feed, string> slugProvider;

        public CreateOctopusProjectFeedCommandHandler(IDocumentStore<Model.Feeds.Feed, string> documentStore, ISlugProvider<Model.Feeds.Feed, string> slugProvider)
        {
            this.documentStore = documentStore;
            this.slugProvider = slugProvider;
        }

        public async Task<CreateFeedResponse> Handle(CreateOctopusProjectFeedCommand command, CancellationToken cancellationToken)
        {
            // The id must exist before mapping because the feed constructor requires it; a failure
            // while deriving the slug leaves nothing added.
            var nextId = await documentStore.AllocateId(cancellationToken);
            Model.Feeds.Feed newFeed = await MapCommandToModel(command, nextId.ToFeedId(), cancellationToken);

            await documentStore.Add(newFeed, cancellationToken);

            return new CreateFeedResponse(newFeed.ToFeedResource());
        }

        async Task<Model.Feeds.Feed> MapCommandToModel(CreateOctopusProjectFeedCommand command, FeedId feedId, CancellationToken cancellationToken)
        {
            // Derivation runs only for a null or empty slug and is scoped to the command's space;
            // an explicit slug is used unchanged.
            var slug = string.IsNullOrEmpty(command.Slug)
                ? await slugProvider.DeriveSlugFromName(command.Name, SlugScoping.ForSpace<Model.Feeds.Feed>(command.SpaceId), cancellationToken)
                : command.Slug;

            var feed = new OctopusProjectFeed(command.SpaceId, feedId, command.Name, slug);

            return feed;
        }
    }
}

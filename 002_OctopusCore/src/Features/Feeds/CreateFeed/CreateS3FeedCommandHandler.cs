/*
 * Creates an S3 feed from a command: it allocates a feed id, builds an S3Feed with name and slug,
 * sets credentials and region, stores it and returns it as a feed resource. A missing slug is
 * derived from the name within the command's space.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Feeds.MessageContracts;
using Octopus.Core.Features.Feeds.MessageContracts.CreateFeed;
using Octopus.Core.Features.Feeds.Mapping;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.S3;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using Octopus.Data.Model;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Feeds;

namespace Octopus.Core.Features.Feeds.CreateFeed
{
    public class CreateS3FeedCommandHandler : IHandleCommand<CreateS3FeedCommand, CreateFeedResponse>
    {
        readonly IDocumentStore<Model.Feeds.Feed, string> documentStore;
        readonly ISlugProvider<Model.Feeds.Feed, string> slugProvider;

        public CreateS3FeedCommandHandler(IDocumentStore<Model.Feeds.Feed, string> documentStore, ISlugProvider<Model.Feeds.Feed, string> slugProvider)
        {
            this.documentStore = documentStore;
            this.slugProvider = slugProvider;
        }

        public async Task<CreateFeedResponse> Handle(CreateS3FeedCommand command, CancellationToken cancellationToken)
        {
            var nextId = await documentStore.AllocateId(cancellationToken);
            Model.Feeds.Feed newFeed = await MapCommandToModel(command, nextId.ToFeedId(), cancellationToken);

            await documentStore.Add(newFeed, cancellationToken);

            return new CreateFeedResponse(newFeed.ToFeedResource());
        }

        async Task<Model.Feeds.Feed> MapCommandToModel(CreateS3FeedCommand command, FeedId feedId, CancellationToken cancellationToken)
        {
            var slug = string.IsNullOrEmpty(command.Slug)
                ? await slugProvider.DeriveSlugFromName(command.Name, SlugScoping.ForSpace<Model.Feeds.Feed>(command.SpaceId), cancellationToken)
                : command.Slug;

            var feed = new S3Feed(command.SpaceId, feedId, command.Name, slug);
            // The access key is trimmed, so " abc " becomes "abc", and a null access key stays
            // null. If SecretKey is null, the null-conditional skips the rest of the chain and
            // null is passed. The machine-credentials flag goes in alongside both keys.
            feed.ChangeCredentials(command.UseMachineCredentials, command.AccessKey?.Trim(), command.SecretKey?.NewValue.ToSensitiveString());
            // The region is passed as given, without trimming or defaulting.
            feed.ChangeRegion(command.Region);

            return feed;
        }
    }
}

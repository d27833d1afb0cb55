/*
 * Creates a Helm feed from a create command by the same allocate-id, map, add and convert sequence
 * used by the other create handlers; this handler sets only credentials and a feed URI, with no
 * download retry settings.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Feeds.MessageContracts.CreateFeed;
using Octopus.Core.Features.Feeds.MessageContracts;
using Octopus.Core.Features.Feeds.Mapping;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using Octopus.Data.Model;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Feeds;
using HelmFeedModel = Octopus.Core.Model.Helm.HelmFeed;

namespace Octopus.Core.Features.Feeds.CreateFeed
{
    public class CreateHelmFeedCommandHandler(IDocumentStore<Feed, string> documentStore, ISlugProvider<Feed, string> slugProvider) : IHandleCommand<CreateHelmFeedCommand, CreateFeedResponse>
    {
        public async Task<CreateFeedResponse> Handle(CreateHelmFeedCommand command, CancellationToken cancellationToken)
        {
            var newId = await documentStore.AllocateId(cancellationToken);
            var newFeed = await MapCommandToModel(command, newId.ToFeedId(), cancellationToken);

            await documentStore.Add(newFeed, cancellationToken);

            return new CreateFeedResponse(newFeed.ToFeedResource());
        }

        async Task<Feed> MapCommandToModel(CreateHelmFeedCommand command, FeedId feedId, CancellationToken cancellationToken)
        {
            // The slug comes from the command when non-empty, otherwise from the name within the
            // command's space.
            var slug = string.IsNullOrEmpty(command.Slug) ? await slugProvider.DeriveSlugFromName(command.Name, SlugScoping.ForSpace<Feed>(command.SpaceId), cancellationToken) : command.Slug;

            var feedModel = new HelmFeedModel(command.SpaceId, feedId, command.Name, slug);
            feedModel.ChangeUsername(command.Username ?? string.Empty);
            // A null or empty new password maps to null, and a null username maps to an empty
            // string.
            feedModel.ChangePassword(string.IsNullOrEmpty(command.Password?.NewValue) ? null : command.Password?.NewValue.ToSensitiveString());
            // Unlike the GitHub and Docker handlers, FeedUri is passed through without turning
            // null into an empty string.
            feedModel.ChangeFeedUri(command.FeedUri);
            return feedModel;
        }
    }
}

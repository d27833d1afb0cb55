/*
 * Creates a GitHub feed from a create command: an id is allocated first, the command is mapped to
 * a model carrying that id, and the model is added to the store before being converted to the
 * response resource.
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
using GitHubFeedModel = Octopus.Core.Model.GitHub.GitHubFeed;

namespace Octopus.Core.Features.Feeds.CreateFeed
{
    public class CreateGitHubFeedCommandHandler(IDocumentStore<Feed, string> documentStore, ISlugProvider<Feed, string> slugProvider) : IHandleCommand<CreateGitHubFeedCommand, CreateFeedResponse>
    {
        public async Task<CreateFeedResponse> Handle(CreateGitHubFeedCommand command, CancellationToken cancellationToken)
        {
            var newId = await documentStore.AllocateId(cancellationToken);
            var newFeed = await MapCommandToModel(command, newId.ToFeedId(), cancellationToken);

            await documentStore.Add(newFeed, cancellationToken);

            return new CreateFeedResponse(newFeed.ToFeedResource());
        }

        async Task<Feed> MapCommandToModel(CreateGitHubFeedCommand command, FeedId feedId, CancellationToken cancellationToken)
        {
            // A null or empty Slug means one is derived from Name, scoped to the space; otherwise
            // the given slug is used unchanged.
            var slug = string.IsNullOrEmpty(command.Slug) ? await slugProvider.DeriveSlugFromName(command.Name, SlugScoping.ForSpace<Feed>(command.SpaceId), cancellationToken) : command.Slug;

            var feedModel = new GitHubFeedModel(command.SpaceId, feedId, command.Name, slug);
            // A null username becomes an empty string, while a null or empty new password is
            // stored as null, so "no password" is a null sensitive value.
            feedModel.ChangeUsername(command.Username ?? string.Empty);
            feedModel.ChangePassword(string.IsNullOrEmpty(command.Password?.NewValue) ? null : command.Password?.NewValue.ToSensitiveString());
            feedModel.ChangeDownloadAttempts(command.DownloadAttempts);
            feedModel.ChangeDownloadRetryBackoff(command.DownloadRetryBackoffSeconds);
            // A null or empty FeedUri is stored as an empty string.
            feedModel.ChangeFeedUri(!string.IsNullOrEmpty(command.FeedUri) ? command.FeedUri : string.Empty);
            return feedModel;
        }
    }
}

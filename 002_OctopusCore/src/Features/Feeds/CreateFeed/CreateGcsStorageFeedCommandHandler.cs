/*
 * Creates a Google Cloud Storage feed from a create command and stores it, following the same
 * order as the other create handlers: allocate an id, map the command to a model carrying that id,
 * add it, and return the mapped resource.
 */
using System;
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
using GcsStorageFeedModel = Octopus.Core.Model.GcsStorage.GcsStorageFeed;

namespace Octopus.Core.Features.Feeds.CreateFeed
{
    public class CreateGcsStorageFeedCommandHandler(IDocumentStore<Feed, string> documentStore, ISlugProvider<Feed, string> slugProvider) : IHandleCommand<CreateGcsStorageFeedCommand, CreateFeedResponse>
    {
        public async Task<CreateFeedResponse> Handle(CreateGcsStorageFeedCommand command, CancellationToken cancellationToken)
        {
            var newId = await documentStore.AllocateId(cancellationToken);
            var newFeed = await MapCommandToModel(command, newId.ToFeedId(), cancellationToken);

            await documentStore.Add(newFeed, cancellationToken);

            return new CreateFeedResponse(newFeed.ToFeedResource());
        }

        async Task<Feed> MapCommandToModel(CreateGcsStorageFeedCommand command, FeedId feedId, CancellationToken cancellationToken)
        {
            // An explicit slug is kept; a null or empty one is derived from the name within the
            // command's space.
            var slug =string.IsNullOrEmpty(command.Slug) ? await slugProvider.DeriveSlugFromName(command.Name, SlugScoping.ForSpace<Feed>(command.SpaceId), cancellationToken) : command.Slug;

            var feedModel = new GcsStorageFeedModel(command.SpaceId, feedId, command.Name, slug);
            // If ServiceAccountJsonKey is null, the null-conditional chain yields null for the
            // key; an empty NewValue is not turned into null here, unlike the password handling in
            // the other handlers.
            feedModel.ChangeCredentials(command.UseServiceAccountKey, command.ServiceAccountJsonKey?.NewValue.ToSensitiveString());
            // Project and OIDC details are passed through as given, with no defaulting of nulls.
            feedModel.ChangeProject(command.Project);
            feedModel.ChangeOidcDetails(command.OidcAuthentication);
            feedModel.ChangeDownloadAttempts(command.DownloadAttempts);
            feedModel.ChangeDownloadRetryBackoff(command.DownloadRetryBackoffSeconds);
            return feedModel;
        }
    }
}

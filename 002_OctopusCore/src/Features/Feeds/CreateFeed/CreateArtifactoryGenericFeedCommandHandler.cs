/*
 * Creates and stores a new Artifactory generic feed from a create command. Handle allocates a
 * document id first. MapCommandToModel then builds the feed under that id, the store adds it, and
 * the stored model is mapped to the resource returned in the response. The id has to exist before
 * mapping because the feed is constructed with it.
 */
using Octopus.Core.Features.Feeds.MessageContracts;
using Octopus.Core.Features.Feeds.MessageContracts.CreateFeed;
using Octopus.Core.Features.Feeds.Mapping;
using Octopus.Core.Model.Artifactory;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using Octopus.Data.Model;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Feeds;

namespace Octopus.Core.Features.Feeds.CreateFeed;

public class CreateArtifactoryGenericFeedCommandHandler : IHandleCommand<CreateArtifactoryGenericFeedCommand, CreateFeedResponse>
{
    readonly IDocumentStore<Feed, string> documentStore;
    readonly ISlugProvider<Feed, string> slugProvider;

    public CreateArtifactoryGenericFeedCommandHandler(IDocumentStore<Feed, string> documentStore, ISlugProvider<Feed, string> slugProvider)
    {
        this.documentStore = documentStore;
        this.slugProvider = slugProvider;
    }

    public async Task<CreateFeedResponse> Handle(CreateArtifactoryGenericFeedCommand command, CancellationToken cancellationToken)
    {
        var documentId = await documentStore.AllocateId(cancellationToken);
        var newFeed = await MapCommandToModel(command, documentId.ToFeedId(), cancellationToken);

        await documentStore.Add(newFeed, cancellationToken);

        return new(newFeed.ToFeedResource()!);
    }

    async Task<Feed> MapCommandToModel(CreateArtifactoryGenericFeedCommand command, FeedId feedId, CancellationToken cancellationToken)
    {
        // When Slug is null or empty, a slug is derived from Name within the command's space
        // scope. Any supplied slug is used as given.
        var generatedSlug = string.IsNullOrEmpty(command.Slug) ? await slugProvider.DeriveSlugFromName(command.Name, SlugScoping.ForSpace<Feed>(command.SpaceId), cancellationToken) : command.Slug;

        var feed = new ArtifactoryGenericFeed(command.SpaceId, feedId, command.Name, generatedSlug);
        // A null or empty FeedUri is stored as an empty string.
        feed.ChangeFeedUri(!string.IsNullOrEmpty(command.FeedUri) ? command.FeedUri : string.Empty);
        feed.ChangeRepository(command.Repository);
        feed.ChangeLayoutRegex(command.LayoutRegex);
        // A null Username is stored as an empty string.
        feed.ChangeUsername(command.Username ?? "");
        // Null is passed when there is no new password value, whether Password, its NewValue or
        // the string itself is null or empty. Otherwise the new value is wrapped as a sensitive
        // string.
        feed.ChangePassword(string.IsNullOrEmpty(command.Password?.NewValue) ? null! : command.Password?.NewValue!.ToSensitiveString()!);

        return feed;
    }
}

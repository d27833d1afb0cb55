/*
 * Creates and stores a new AWS Elastic Container Registry feed from a create command. Handle
 * allocates a document id, and MapCommandToModel builds the feed under that id and settles which
 * credentials it carries. The store then adds the feed, and the response carries the stored feed
 * mapped to a resource.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Feeds.MessageContracts;
using Octopus.Core.Features.Feeds.MessageContracts.CreateFeed;
using Octopus.Core.Features.Feeds.Mapping;
using Octopus.Core.Model.AwsElasticContainerRegistry;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using Octopus.Data.Model;
using CalvaDor.Extensibility.HostServices.Mapping;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Feeds;

namespace Octopus.Core.Features.Feeds.CreateFeed;

public class CreateAwsElasticContainerRegistryFeedCommandHandler : IHandleCommand<CreateAwsElasticContainerRegistryFeedCommand, CreateFeedResponse>
{
    readonly IDocumentStore<Feed, string> documentStore;
    readonly ISlugProvider<Feed, string> slugProvider;

    public CreateAwsElasticContainerRegistryFeedCommandHandler(IDocumentStore<Feed, string> documentStore, ISlugProvider<Feed, string> slugProvider)
    {
        this.documentStore = documentStore;
        this.slugProvider = slugProvider;
    }

    public async Task<CreateFeedResponse> Handle(CreateAwsElasticContainerRegistryFeedCommand command, CancellationToken cancellationToken)
    {
        var documentId = await documentStore.AllocateId(cancellationToken);
        var newFeed = await MapCommandToModel(command, documentId.ToFeedId(), cancellationToken);

        await documentStore.Add(newFeed, cancellationToken);

        return new(newFeed.ToFeedResource()!);
    }

    async Task<Feed> MapCommandToModel(CreateAwsElasticContainerRegistryFeedCommand command, FeedId feedId, CancellationToken cancellationToken)
    {
        // The slug falls back to one derived from Name within the command's space when the given
        // slug is null or empty.
        var generatedSlug = string.IsNullOrEmpty(command.Slug)
            ? await slugProvider.DeriveSlugFromName(command.Name, SlugScoping.ForSpace<Feed>(command.SpaceId), cancellationToken)
            : command.Slug;

        var feed = new AwsElasticContainerRegistryFeed(command.SpaceId, feedId, command.Name, generatedSlug);
        feed.ChangeRegion(command.Region);
        // Using machine credentials clears both the access key and the secret key. Otherwise the
        // command's values are kept, and a null SecretKey stays null.
        feed.ChangeAccessKey(command.UseMachineCredentials ? null : command.AccessKey);
        feed.ChangeSecretKey(command.UseMachineCredentials ? null : command.SecretKey?.NewValue.ToSensitiveString());
        // OIDC details are built only when machine credentials are off and no access key is given.
        // For example, UseMachineCredentials false with AccessKey "" builds them. A missing
        // OidcAuthentication then gives an empty RoleArn, empty SubjectKeys, and a null duration
        // and audience.
        feed.ChangeOidcDetails(command.UseMachineCredentials || !string.IsNullOrEmpty(command.AccessKey)
                                   ? null
                                   : new EcrOidcFeedAuthentication
                                   {
                                       SessionDuration = command.OidcAuthentication?.SessionDuration,
                                       Audience = command.OidcAuthentication?.Audience,
                                       RoleArn = command.OidcAuthentication?.RoleArn ?? "",
                                       SubjectKeys = command.OidcAuthentication?.SubjectKeys ?? []
                                   });
        // The flag is stored as well as being used above to clear the keys and OIDC details.
        feed.ChangeUseMachineCredentials(command.UseMachineCredentials);
        return feed;
    }
}

/*
 * Creates and stores a new built-in package feed after checking that the license allows the
 * requested retention of unreleased packages. Handle runs that check first, then allocates a
 * document id, builds the feed under it and adds it to the store. It returns the stored feed as a
 * resource, remapped for the caller's client version and the space partitions.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Feeds.MessageContracts;
using Octopus.Core.Features.Feeds.MessageContracts.CreateFeed;
using Octopus.Core.Features.Feeds.Mapping;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Feeds;

namespace Octopus.Core.Features.Feeds.CreateFeed;

public class CreateBuiltInFeedCommandHandler : IHandleCommand<CreateBuiltInFeedCommand, CreateFeedResponse>
{
    readonly IDocumentStore<Feed, string> documentStore;
    readonly ILicenseChecker licenseChecker;
    readonly SpacePartitionsDefinition spacePartitionsDefinition;
    readonly ISlugProvider<Feed, string> slugProvider;

    public CreateBuiltInFeedCommandHandler(
        IDocumentStore<Feed, string> documentStore,
        ILicenseChecker licenseChecker,
        SpacePartitionsDefinition spacePartitionsDefinition,
        ISlugProvider<Feed, string> slugProvider)
    {
        this.documentStore = documentStore;
        this.licenseChecker = licenseChecker;
        this.spacePartitionsDefinition = spacePartitionsDefinition;
        this.slugProvider = slugProvider;
    }

    public async Task<CreateFeedResponse> Handle(CreateBuiltInFeedCommand command, CancellationToken cancellationToken)
    {
        // The check runs before AllocateId, so a rejected retention value allocates no id and
        // writes nothing. The thrown DomainException carries the checker's reason.
        var retentionPolicyCheckResult = licenseChecker.CanSafelySetPackageRetentionPolicy(command.DeleteUnreleasedPackagesAfterDays);
        if (!retentionPolicyCheckResult.IsValid)
        {
            throw new DomainException(retentionPolicyCheckResult.Reason!);
        }

        var documentId = await documentStore.AllocateId(cancellationToken);
        var newFeed = await MapCommandToModel(command, documentId.ToFeedId(), cancellationToken);

        await documentStore.Add(newFeed, cancellationToken);

        // Remap adjusts the resource using the command's ClientVersion and the space partition
        // definition before it is returned.
        return new(newFeed.ToFeedResource()!.Remap(command.ClientVersion, spacePartitionsDefinition));
    }

    async Task<Feed> MapCommandToModel(CreateBuiltInFeedCommand command, FeedId feedId, CancellationToken cancellationToken)
    {
        // A null or empty Slug is replaced by one derived from Name within the command's space
        // scope.
        var generatedSlug = string.IsNullOrEmpty(command.Slug)
            ? await slugProvider.DeriveSlugFromName(command.Name, SlugScoping.ForSpace<Feed>(command.SpaceId), cancellationToken)
            : command.Slug;
        var feed = new Model.Feeds.BuiltInFeed(command.SpaceId, feedId, command.Name, generatedSlug);
        // The retention days stored here are the value the license check in Handle has already
        // accepted.
        feed.ChangeDeleteUnreleasedPackagesAfterDays(command.DeleteUnreleasedPackagesAfterDays);
        feed.ChangeIsBuiltInRepoSyncEnabled(command.IsBuiltInRepoSyncEnabled);
        feed.ChangeDeletePackagesAssociatedWithReleases(command.DeletePackagesAssociatedWithReleases);

        return feed;
    }
}

/*
 * Handles the command to modify the built-in package feed. Handle first asks ILicenseChecker
 * whether the requested DeleteUnreleasedPackagesAfterDays retention may be set. It then maps the
 * command to a BuiltInFeedResource and updates it through FeedUpdateHelper. Before returning, it
 * remaps the result for the caller's client version and space partitions.
 */
using Octopus.Core.Features.Feeds.MessageContracts;
using Octopus.Core.Features.Feeds.MessageContracts.ModifyFeed;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Feeds;

namespace Octopus.Core.Features.Feeds.ModifyFeed;

public class ModifyBuiltInFeedCommandHandler(
    FeedUpdateHelper feedUpdateHelper,
    ILicenseChecker licenseChecker,
    SpacePartitionsDefinition spacePartitionsDefinition)
    : IHandleCommand<ModifyBuiltInFeedCommand, ModifyFeedResponse>
{
    public async Task<ModifyFeedResponse> Handle(ModifyBuiltInFeedCommand command, CancellationToken cancellationToken)
    {
        // The license check runs before anything is written. A rejected retention value stops the
        // command with a DomainException carrying the checker's reason, and the feed is not
        // updated.
        var licenseValidation = licenseChecker.CanSafelySetPackageRetentionPolicy(command.DeleteUnreleasedPackagesAfterDays);
        if (!licenseValidation.IsValid)
        {
            throw new DomainException(licenseValidation.Reason);
        }

        var resource = MapCommandToNewFeedResource(command);
        var updatedFeed = await feedUpdateHelper.UpdateFeed(resource, cancellationToken);
        // Unlike the other handlers that use FeedUpdateHelper, this one passes the returned feed
        // through Remap with the command's ClientVersion and the injected
        // SpacePartitionsDefinition.
        return new ModifyFeedResponse(updatedFeed.Remap(command.ClientVersion, spacePartitionsDefinition));
    }

    static FeedResource MapCommandToNewFeedResource(ModifyBuiltInFeedCommand command)
    {
        return new Resources.BuiltInFeedResource
        {
            Id = command.Id.Value,
            DeleteUnreleasedPackagesAfterDays = command.DeleteUnreleasedPackagesAfterDays,
            DeletePackagesAssociatedWithReleases = command.DeletePackagesAssociatedWithReleases,
            IsBuiltInRepoSyncEnabled = command.IsBuiltInRepoSyncEnabled,
            Name = command.Name,
            Slug = command.Slug,
            SpaceId = command.SpaceId
        };
    }
}

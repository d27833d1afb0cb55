/*
 * Handles the command to modify a NuGet feed by editing the stored entity in place instead of
 * using FeedUpdateHelper. Handle loads the feed and requires it to be a NuGetFeed. It applies the
 * command through the entity's Change methods, passes the entity to the query executor's Update,
 * and returns it converted to a NuGet feed resource.
 */
using Octopus.Core.Features.Feeds.MessageContracts;
using Octopus.Core.Features.Feeds.MessageContracts.ModifyFeed;
using Octopus.Core.Features.Feeds.Mapping;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Features;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.HostServices.Mapping;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Feeds.ModifyFeed;

public class ModifyNugetFeedCommandHandler(
    IOctopusQueryExecutor queryExecutor,
    IReadOnlyDocumentStore<FeaturesConfiguration, string> featureConfigurationDocumentStore)
    : IHandleCommand<ModifyNugetFeedCommand, ModifyFeedResponse>
{
    public async Task<ModifyFeedResponse> Handle(ModifyNugetFeedCommand command, CancellationToken cancellationToken)
    {
        var feed = await queryExecutor.LoadRequiredAsync<Core.Model.Feeds.Feed>(command.Id.Value, cancellationToken);
        // A stored feed of any other type is refused with a DomainException, so this command
        // cannot turn another kind of feed into a NuGet feed.
        var nuGetFeed = feed as NuGetFeed ?? throw new DomainException("Cannot change feed type");

        var updateNuGetFeed = await MapCommandToModel(command, nuGetFeed, cancellationToken);

        queryExecutor.Update(updateNuGetFeed);

        return new ModifyFeedResponse(updateNuGetFeed.ToNuGetFeedResource());
    }

    async Task<NuGetFeed> MapCommandToModel(ModifyNugetFeedCommand command, NuGetFeed nuGetFeed, CancellationToken cancellationToken)
    {
        nuGetFeed.ChangeDownloadAttempts(command.DownloadAttempts);
        // The command carries whole seconds, which are converted here: for example, 30 becomes a
        // TimeSpan of 00:00:30.
        nuGetFeed.ChangeDownloadRetryBackoff(TimeSpan.FromSeconds(command.DownloadRetryBackoffSeconds));
        nuGetFeed.ChangeEnhancedMode(command.EnhancedMode);
        var featuresConfiguration = await featureConfigurationDocumentStore.GetAsync(FeaturesConfiguration.SingletonId, cancellationToken);
        // The password passed on is the Value returned by ToSensitiveStringOrExisting, given the
        // command's password and the stored one. It is null if that call returns null.
        var librarySecret = command.Password.ToSensitiveStringOrExisting(nuGetFeed.Password)?.Value;
        // Whether local or SMB paths are accepted depends on the feature configuration read just
        // above, which is loaded again on every modification.
        nuGetFeed.ChangeUriAndCredentials(command.FeedUri, command.Username, librarySecret, featuresConfiguration.IsConfigureFeedsWithLocalOrSmbPathsEnabled);
        nuGetFeed.ChangeName(command.Name);
        nuGetFeed.ChangeSpaceId(command.SpaceId);
        
        // A null Slug leaves the existing slug in place, whereas Name and SpaceId are applied
        // every time.
        if (command.Slug != null)
            nuGetFeed.ChangeSlug(command.Slug);
        
        return nuGetFeed;
    }
}

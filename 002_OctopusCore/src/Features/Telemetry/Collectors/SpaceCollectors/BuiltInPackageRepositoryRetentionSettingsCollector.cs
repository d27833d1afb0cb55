/*
 * Reports the retention settings of the built-in package feed. For one space it reads that space's
 * built-in feed and returns its day limit plus two 0/1 flags. Across all spaces it loads every
 * built-in feed and returns how many have each option set. Both methods nest a dictionary under
 * the same key, but the inner keys differ.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Packages;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;

public class BuiltInPackageRepositoryRetentionSettingsCollector : ISpaceTelemetryCollector
{
    readonly IReadOnlyDocumentStore<Feed, string> documentStore;

    public BuiltInPackageRepositoryRetentionSettingsCollector(IReadOnlyDocumentStore<Feed, string> documentStore)
    {
        this.documentStore = documentStore;
    }
    
    public string TelemetryKey => "builtInPackageRepositoryRetentionSettings";

    [ItemNotNull]
    public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        // The query is expected to match exactly one built-in feed in the space. The match is cast
        // directly to BuiltInFeed, so an entity of any other runtime type throws
        // InvalidCastException.
        var builtInFeed = (Octopus.Core.Model.Feeds.BuiltInFeed)await documentStore.ForSpace(spaceId).Query().SingleAsync(feed => feed.FeedType == FeedType.BuiltIn, cancellationToken);

        // A null day limit means unreleased packages are kept forever, so 1 is reported. For
        // example, a limit of 30 gives days 30 and flag 0, while null gives days null and flag 1.
        int keepForeverIsSelected = builtInFeed.DeleteUnreleasedPackagesAfterDays == null ? 1 : 0;
        // Comparing the nullable flag with true maps both null and false to 0.
        int deletePackagesAssociatedWithReleasesIsSelected = builtInFeed.DeletePackagesAssociatedWithReleases == true ? 1 : 0;

        var result = new Dictionary<string, object>
                     {
                         { "days", builtInFeed.DeleteUnreleasedPackagesAfterDays },
                         { "keepForeverIsSelected", keepForeverIsSelected },
                         { "deletePackagesAssociatedWithReleasesIsSelected", deletePackagesAssociatedWithReleasesIsSelected }
                     };
        return new KeyValuePair<string, object>(TelemetryKey, result);
    }

    [ItemNotNull]
    public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        var builtInFeeds = await documentStore.ForAllSpacePartitions().Query()
                                       .Where(feed => feed.FeedType == FeedType.BuiltIn).Cast<Octopus.Core.Model.Feeds.BuiltInFeed>().ToListAsync(cancellationToken);

        // Counting happens in memory over the loaded list, one entry per feed. With day limits
        // null, 14 and null on three feeds, this count is 2.
        int nSpacesWithKeepForeverSelected = builtInFeeds.Count(builtInFeed => builtInFeed.DeleteUnreleasedPackagesAfterDays == null);
        // Treating null as false gives the same result as the per-space flag.
        int nSpacesDeletingPackagesAssociatedWithReleases = builtInFeeds.Count(builtInFeed => builtInFeed.DeletePackagesAssociatedWithReleases ?? false);

        var result = new Dictionary<string, object>
                     {
                         { "nSpacesWithKeepForeverSelected", nSpacesWithKeepForeverSelected },
                         { "nSpacesDeletingPackagesAssociatedWithReleases", nSpacesDeletingPackagesAssociatedWithReleases }
                     };
        return new KeyValuePair<string, object>(TelemetryKey, result);
    }
}

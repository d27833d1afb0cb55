/*
 * Reports external feed usage, for one space or all spaces, as a single key-value pair. The value
 * is URL-encoded JSON mapping each feed type to its count, along with "Type.AuthMethod" counts
 * from the resolver. Both entry points scope the store and call the virtual breakdown method,
 * which a subclass can override to regroup the result.
 */
using Octopus.Core.Model.Feeds;
using Octopus.Core.Packages;
using Octopus.Core.Persistence;
using Octopus.Core.Extensions;
using Octopus.Core.Util;
using CalvaDor.MessageContracts.Features.Spaces;
using Newtonsoft.Json;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;

public class FeedsCountCollector : ISpaceTelemetryCollector
{
    readonly IDocumentStore<Feed, string> feedDocumentStore;

    public FeedsCountCollector(IDocumentStore<Feed, string> feedDocumentStore)
        => this.feedDocumentStore = feedDocumentStore;

    /// <summary>
    /// This is virtual so a subclass that reshapes the breakdown can report under its own key.
    /// </summary>
    public virtual string TelemetryKey => "feeds";

    public async Task<KeyValuePair<string, object>> CollectForSpace(
        SpaceId spaceId,
        CancellationToken cancellationToken)
    {
        var feedTypeBreakdown = await GetExternalFeedTypeUsage(feedDocumentStore.ForSpace(spaceId), cancellationToken);

        // An empty breakdown is reported as an empty string rather than an encoded "{}".
        return feedTypeBreakdown.Any()
            ? new KeyValuePair<string, object>(TelemetryKey, UrlEncoder.Encode(JsonConvert.SerializeObject(feedTypeBreakdown)))
            : new KeyValuePair<string, object>(TelemetryKey, string.Empty);
    }

    public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        var feedTypeBreakdown = await GetExternalFeedTypeUsage(feedDocumentStore.ForAllSpacePartitions(), cancellationToken);

        return feedTypeBreakdown.Any()
            ? new KeyValuePair<string, object>(TelemetryKey, UrlEncoder.Encode(JsonConvert.SerializeObject(feedTypeBreakdown)))
            : new KeyValuePair<string, object>(TelemetryKey, string.Empty);
    }

    protected virtual async Task<Dictionary<string, int>> GetExternalFeedTypeUsage(
        IDocumentStore<Feed, string> scopedDocumentStore, CancellationToken cancellationToken)
    {
        var feedAuthenticationTelemetryResolver = new FeedAuthenticationTelemetryResolver();

        // BuiltIn and OctopusProject feeds are excluded. Whole feed documents are loaded because
        // the resolver reads usernames and passwords.
        var feedUsage = await scopedDocumentStore.Query().Where(f=>f.FeedType != FeedType.BuiltIn && f.FeedType != FeedType.OctopusProject).ToListAsync(cancellationToken);
        
        var feedTypeBreakdown = new Dictionary<string, int>();
        
        // Ordering by type name fixes the insertion order, so each type's total is inserted just
        // before its auth keys.
        foreach (var feedGroup in feedUsage.GroupBy(f => f.FeedType).OrderBy(x => x.Key.ToString()))
        {
            var key = feedGroup.Key.ToString();
            // The bare type name holds the group size, for example "Docker": 4. Auth keys always
            // contain a dot, so they cannot overwrite these totals.
            feedTypeBreakdown[key] = feedGroup.Count();
            foreach (var authBreakdown in feedAuthenticationTelemetryResolver.GetAuthenticationBreakdown(feedGroup).OrderBy(x => x.Key.ToString()))
            {
                feedTypeBreakdown[authBreakdown.Key] = authBreakdown.Value;
            }
        }
        return feedTypeBreakdown;
    }
}

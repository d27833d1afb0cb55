/*
 * Reuses the base collector's feed breakdown and folds it into totals per authentication method,
 * reported under its own telemetry key.
 */
using Octopus.Core.Model.Feeds;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;

public class FeedsByAuthCountCollector : FeedsCountCollector
{
    public FeedsByAuthCountCollector(IDocumentStore<Feed, string> feedDocumentStore) : base(feedDocumentStore)
    {
    }

    /// <summary>
    /// The override gives this breakdown a separate key from the base "feeds" value.
    /// </summary>
    public override string TelemetryKey => "feed-by-auth";

    protected override async Task<Dictionary<string, int>> GetExternalFeedTypeUsage(
        IDocumentStore<Feed, string> scopedDocumentStore, CancellationToken cancellationToken)
    {
        var feedTypeBreakdown = await base.GetExternalFeedTypeUsage(scopedDocumentStore, cancellationToken);
        return GetFeedBreakDownByAuthType(feedTypeBreakdown);
    }

    static Dictionary<string, int> GetFeedBreakDownByAuthType(Dictionary<string, int> feedTypeBreakdown)
    {
        // Groups by auth method only (e.g. Docker.GCloudJsonKey → GCloudJsonKey),
        // not by type+auth combined. Values are additively merged for the same auth method
        // across different feed types (e.g. Docker.Anonymous + GitHub.Anonymous → Anonymous).
        var authBreakdown = new Dictionary<string, int>();

        foreach (var kvp in feedTypeBreakdown)
        {
            // The base output mixes bare per-type totals such as "Docker" with dotted auth keys.
            // Skipping keys without a dot drops those type totals.
            if (!kvp.Key.Contains('.')) continue;

            // Takes the text after the first dot. For example,
            // {"Docker":3,"Docker.Anonymous":2,"GitHub.Anonymous":1,"GitHub.Token":1} becomes
            // {"Anonymous":3,"Token":1}.
            var authType = kvp.Key.Substring(kvp.Key.IndexOf('.') + 1);

            if (authBreakdown.ContainsKey(authType))
            {
                authBreakdown[authType] += kvp.Value;
            }
            else
            {
                authBreakdown[authType] = kvp.Value;
            }
        }

        return authBreakdown;
    }
}

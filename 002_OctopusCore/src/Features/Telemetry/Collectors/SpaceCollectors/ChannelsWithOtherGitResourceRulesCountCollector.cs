/*
 * Counts channels whose Git resource rules hold a rule value that starts with neither
 * "refs/heads/" nor "refs/tags/". Each public method fixes the scope, one space or all space
 * partitions. The shared static helper then applies the filter and counts, so both results come
 * from the same predicate.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;

public class ChannelsWithOtherGitResourceRulesCountCollector : ISpaceTelemetryCollector
{
    readonly IReadOnlyDocumentStore<Channel, string> channelsDocumentStore;

    public ChannelsWithOtherGitResourceRulesCountCollector(IReadOnlyDocumentStore<Channel, string> channelsDocumentStore)
    {
        this.channelsDocumentStore = channelsDocumentStore;
    }
    
    public string TelemetryKey => "channelswithothergitresourcerules";

    [ItemNotNull]
    public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        var telemetryKey = TelemetryKey;

        var count = await GetChannelsWithOtherGitResourceRulesCount(channelsDocumentStore.ForSpace(spaceId), cancellationToken);

        return new KeyValuePair<string, object>(telemetryKey, count);
    }

    [ItemNotNull]
    public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        var telemetryKey = TelemetryKey;

        var count = await GetChannelsWithOtherGitResourceRulesCount(channelsDocumentStore.ForAllSpacePartitions(), cancellationToken);
        
        return new KeyValuePair<string, object>(telemetryKey, count);
    }

    static async Task<int> GetChannelsWithOtherGitResourceRulesCount(IReadOnlyDocumentStore<Channel, string> scopedDocumentStore, CancellationToken cancellationToken)
    {
        // The inner Any tests every rule of every resource rule entry, and one value that is
        // neither a branch nor a tag anywhere makes the channel count once. For example, entries
        // [refs/heads/main] and [release-*] count 1, and the same channel also counts for the
        // branch resource-rule collector. As in the sibling collectors, the query runs on the
        // store from WithFullTableCache.
        return await scopedDocumentStore.WithFullTableCache("Our custom JSON converter prevents Entity Framework from querying the JSON column (https://docs.internal.example/docs/domain-model/persistence/EntityFramework#we-use-a-custom-converter-and-comparer-for-json-columns)")
                                        .Query()
                                        .Where(c => c.GitResourceRules.Any(grr => grr.Rules.Any(r => !r.Value.StartsWith("refs/heads/") && !r.Value.StartsWith("refs/tags/"))))
                                        .CountAsync(cancellationToken);
    }
}

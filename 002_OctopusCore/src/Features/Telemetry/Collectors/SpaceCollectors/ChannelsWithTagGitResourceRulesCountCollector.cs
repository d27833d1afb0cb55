/*
 * Counts channels whose Git resource rules include a tag rule, meaning a value beginning with
 * "refs/tags/". Each resource rule entry carries its own rule list, and the filter searches all of
 * them. The public method chooses one space or all space partitions, and the static helper applies
 * the same filter and counting to that scope.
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

public class ChannelsWithTagGitResourceRulesCountCollector : ISpaceTelemetryCollector
{
    readonly IReadOnlyDocumentStore<Channel, string> channelsDocumentStore;

    public ChannelsWithTagGitResourceRulesCountCollector(IReadOnlyDocumentStore<Channel, string> channelsDocumentStore)
    {
        this.channelsDocumentStore = channelsDocumentStore;
    }
    
    public string TelemetryKey => "channelswithtaggitresourcerules";

    [ItemNotNull]
    public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        var telemetryKey = TelemetryKey;

        var count = await GetChannelsWithTagGitResourceRulesCount(channelsDocumentStore.ForSpace(spaceId), cancellationToken);

        return new KeyValuePair<string, object>(telemetryKey, count);
    }

    [ItemNotNull]
    public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        var telemetryKey = TelemetryKey;

        // ForAllSpacePartitions widens the store so channels from every space are tested in one
        // count.
        var count = await GetChannelsWithTagGitResourceRulesCount(channelsDocumentStore.ForAllSpacePartitions(), cancellationToken);
        
        return new KeyValuePair<string, object>(telemetryKey, count);
    }

    static async Task<int> GetChannelsWithTagGitResourceRulesCount(IReadOnlyDocumentStore<Channel, string> scopedDocumentStore, CancellationToken cancellationToken)
    {
        // A channel is counted once if any entry holds a tag value. Entries [refs/heads/main] and
        // [refs/tags/v2] give 1, and a channel without resource rules gives 0. The query reads
        // through the store returned by WithFullTableCache.
        return await scopedDocumentStore.WithFullTableCache("Our custom JSON converter prevents Entity Framework from querying the JSON column (https://docs.internal.example/docs/domain-model/persistence/EntityFramework#we-use-a-custom-converter-and-comparer-for-json-columns)")
                                        .Query()
                                        .Where(c => c.GitResourceRules.Any(grr => grr.Rules.Any(r => r.Value.StartsWith("refs/tags/"))))
                                        .CountAsync(cancellationToken);
    }
}

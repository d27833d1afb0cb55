/*
 * Counts channels that carry at least one Git reference rule naming a branch, meaning a rule value
 * that begins with "refs/heads/". Each public method picks a scope, one space or every space
 * partition, and hands the scoped store to the shared static helper. The filter and the count are
 * therefore identical for both paths, and only the set of channels differs.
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

public class ChannelsWithBranchGitReferenceRulesCountCollector : ISpaceTelemetryCollector
{
    readonly IReadOnlyDocumentStore<Channel, string> channelsDocumentStore;

    public ChannelsWithBranchGitReferenceRulesCountCollector(IReadOnlyDocumentStore<Channel, string> channelsDocumentStore)
    {
        this.channelsDocumentStore = channelsDocumentStore;
    }
    
    public string TelemetryKey => "channelswithbranchgitreferencerules";

    [ItemNotNull]
    public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        var telemetryKey = TelemetryKey;

        // ForSpace narrows the store before the query, so only channels of that space are tested.
        var count = await GetChannelsWithBranchGitReferenceRulesCount(channelsDocumentStore.ForSpace(spaceId), cancellationToken);

        return new KeyValuePair<string, object>(telemetryKey, count);
    }

    [ItemNotNull]
    public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        var telemetryKey = TelemetryKey;

        var count = await GetChannelsWithBranchGitReferenceRulesCount(channelsDocumentStore.ForAllSpacePartitions(), cancellationToken);
        
        return new KeyValuePair<string, object>(telemetryKey, count);
    }

    static async Task<int> GetChannelsWithBranchGitReferenceRulesCount(IReadOnlyDocumentStore<Channel, string> scopedDocumentStore, CancellationToken cancellationToken)
    {
        // The filter walks each channel's rule collection, and it runs over the store returned by
        // WithFullTableCache, whose string argument records why. A channel counts once however
        // many rules match: rules "refs/heads/main" and "refs/heads/dev" add 1, and a channel with
        // no rules adds 0.
        return await scopedDocumentStore.WithFullTableCache("Our custom JSON converter prevents Entity Framework from querying the JSON column (https://docs.internal.example/docs/domain-model/persistence/EntityFramework#we-use-a-custom-converter-and-comparer-for-json-columns)")
                                        .Query()
                                        .Where(c => c.GitReferenceRules.Any(r => r.Value.StartsWith("refs/heads/")))
                                        .CountAsync(cancellationToken);
    }
}

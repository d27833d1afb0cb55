/*
 * Counts library variable sets that are not frozen, for one space or across all space partitions.
 * Both entry points scope the read-only store, each with its own descriptive text, and pass it to
 * one routine that filters and counts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;

public class LibraryVariableSetsCountCollector(IReadOnlyDocumentStore<LibraryVariables, VariableSetIdentifier> variableSetDocumentStore) : ISpaceTelemetryCollector
{
    public string TelemetryKey => "libraryvariablesets";
    
    public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        var scopedStore = variableSetDocumentStore.ForSpace(spaceId, "Count specific to space");
        var count = await GetLibraryVariableSetCount(scopedStore, cancellationToken);

        return new(TelemetryKey, count);
    }

    public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        var scopedStore = variableSetDocumentStore.ForAllSpacePartitions("Count for all spaces");
        var count = await GetLibraryVariableSetCount(scopedStore, cancellationToken);

        return new(TelemetryKey, count);
    }

    static async Task<int> GetLibraryVariableSetCount(IReadOnlyDocumentStore<LibraryVariables, VariableSetIdentifier> scopedStore, CancellationToken cancellationToken)
    {
        // The count runs as a query through CountAsync rather than by loading documents. Sets with
        // IsFrozen true are excluded, so five sets of which two are frozen report 3.
        return await scopedStore
            .Query()
            .Where(lvs => lvs.IsFrozen == false)
            .CountAsync(cancellationToken);
    }
}

/*
 * Counts how many distinct runbook snapshots have at least one run history record, for one space
 * or across all space partitions, under the runbookSnapshots key. Both entry points scope the
 * store and await the shared GetRunbookSnapshotsCount.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;

public class RunbookSnapshotsThatHaveBeenRunCountCollector : ISpaceTelemetryCollector
{
    /// <summary>
    /// The field is typed as the writable IDocumentStore rather than a read-only store, though only
    /// Query is used here.
    /// </summary>
    readonly IDocumentStore<RunbookRunHistory, RunbookRunId> runbookRunHistoryDocumentStore;

    public RunbookSnapshotsThatHaveBeenRunCountCollector(
        IDocumentStore<RunbookRunHistory, RunbookRunId> runbookRunHistoryDocumentStore)
    {
        this.runbookRunHistoryDocumentStore = runbookRunHistoryDocumentStore;
    }

    public string TelemetryKey => "runbookSnapshots";

    public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        var count = await GetRunbookSnapshotsCount(runbookRunHistoryDocumentStore.ForSpace(spaceId), cancellationToken);
        return new KeyValuePair<string, object>(TelemetryKey, count);
    }

    public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        var count = await GetRunbookSnapshotsCount(runbookRunHistoryDocumentStore.ForAllSpacePartitions(), cancellationToken);
        return new KeyValuePair<string, object>(TelemetryKey, count);
    }

    static async Task<int> GetRunbookSnapshotsCount(IDocumentStore<RunbookRunHistory, RunbookRunId> scopedStore, CancellationToken cancellationToken)
    {
        var scopedStoreQuery = scopedStore.Query();
        // Grouping by RunbookSnapshotId and counting the groups yields distinct snapshots rather
        // than runs. For example, runs on snapshots A, A and B form two groups, so the result is
        // 2, and a scope with no runs gives 0.
        return await scopedStoreQuery.GroupBy(x => x.RunbookSnapshotId).CountAsync(cancellationToken);
    }
}

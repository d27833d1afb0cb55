/*
 * Reports how many runbook run history records are flagged as published, within one space or
 * across every space partition, under the runbookPublishedRuns key. Both entry points share
 * GetPublishedRunsCount and differ only in how the store is scoped.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;

public class RunbookPublishedRunsCountCollector : ISpaceTelemetryCollector
{
    readonly IReadOnlyDocumentStore<RunbookRunHistory, RunbookRunId> runbookRunHistoryDocumentStore;

    public RunbookPublishedRunsCountCollector(
        IReadOnlyDocumentStore<RunbookRunHistory, RunbookRunId> runbookRunHistoryDocumentStore)
    {
        this.runbookRunHistoryDocumentStore = runbookRunHistoryDocumentStore;
    }

    public string TelemetryKey => "runbookPublishedRuns";

    public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        // Awaiting an already completed task lets the method keep its async signature while the
        // count itself runs synchronously.
        await Task.CompletedTask;
        return new KeyValuePair<string, object>(TelemetryKey, GetPublishedRunsCount(runbookRunHistoryDocumentStore.ForSpace(spaceId)));
    }

    public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        return new KeyValuePair<string, object>(TelemetryKey, GetPublishedRunsCount(runbookRunHistoryDocumentStore.ForAllSpacePartitions()));
    }

    static int GetPublishedRunsCount(IReadOnlyDocumentStore<RunbookRunHistory, RunbookRunId> scopedStore)
    {
        // The IsPublished predicate is applied through Count on the query, so unpublished runs are
        // excluded and an empty scope yields 0.
        return scopedStore.Query().Count(r => r.IsPublished);
    }
}

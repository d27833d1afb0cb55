/*
 * Reports the total number of runbook run history records, published or not, under the runbookRuns
 * key. The counting is delegated to the injected counter: SpaceWideCount for one space and
 * SystemWideCount for everything.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;

public class RunbookRunsCountCollector : ISpaceTelemetryCollector
{
    readonly ICountDocuments<RunbookRunHistory, RunbookRunId> runbookRunsCounter;

    public RunbookRunsCountCollector(
        ICountDocuments<RunbookRunHistory, RunbookRunId> runbookRunsCounter)
    {
        this.runbookRunsCounter = runbookRunsCounter;
    }

    public string TelemetryKey => "runbookRuns";

    public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        // No asynchronous work happens here; awaiting a completed task only satisfies the async
        // signature, and the counter call runs synchronously.
        await Task.CompletedTask;

        return new KeyValuePair<string, object>(
            TelemetryKey,
            runbookRunsCounter.SpaceWideCount(spaceId));
    }

    public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        return new KeyValuePair<string, object>(
            TelemetryKey,
            runbookRunsCounter.SystemWideCount());
    }
}

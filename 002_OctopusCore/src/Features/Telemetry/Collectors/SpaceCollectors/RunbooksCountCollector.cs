/*
 * Reports how many runbooks exist, per space or across the whole system, under the runbooks key,
 * delegating both counts to the injected runbook counter.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;

public class RunbooksCountCollector : ISpaceTelemetryCollector
{
    readonly ICountDocuments<Runbook, RunbookIdentifier> runbooksCounter;

    public RunbooksCountCollector(
        ICountDocuments<Runbook, RunbookIdentifier> runbooksCounter)
    {
        this.runbooksCounter = runbooksCounter;
    }

    public string TelemetryKey => "runbooks";

    public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        // This await only keeps the async signature; SpaceWideCount runs synchronously and its
        // result is returned directly.
        await Task.CompletedTask;
        
        return new KeyValuePair<string, object>(
            TelemetryKey,
            runbooksCounter.SpaceWideCount(spaceId));
    }

    public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        // The all-spaces variant asks the counter for SystemWideCount instead of a per-space
        // figure.
        await Task.CompletedTask;
        
        return new KeyValuePair<string, object>(
            TelemetryKey,
            runbooksCounter.SystemWideCount());
    }
}

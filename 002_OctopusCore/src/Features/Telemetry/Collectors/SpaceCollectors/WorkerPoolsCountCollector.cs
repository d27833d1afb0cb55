/*
 * Reports the number of worker pools using a document counter: a space-wide count for one space,
 * or a system-wide count for all spaces.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;

public class WorkerPoolsCountCollector(ICountDocuments<WorkerPool, string> workerPoolsCounter) : ISpaceTelemetryCollector
{
    public string TelemetryKey => "workerpools";

    public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        // The await only satisfies the async signature; the count itself is taken synchronously.
        await Task.CompletedTask;
        return new(TelemetryKey, workerPoolsCounter.SpaceWideCount(spaceId));
    }

    public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        return new(TelemetryKey, workerPoolsCounter.SystemWideCount());
    }
}

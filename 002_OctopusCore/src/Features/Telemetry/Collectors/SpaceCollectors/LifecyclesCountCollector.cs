/*
 * Reports the number of lifecycles under the key lifecycles. It uses the counter's space-wide
 * count for one space and its system-wide count for all spaces.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;

public class LifecyclesCountCollector(ICountDocuments<Lifecycle, string> lifecyclesCounter) : ISpaceTelemetryCollector
{
    public string TelemetryKey => "lifecycles";

    public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        // The awaited completed task only fits the async signature; the counter is called
        // synchronously.
        await Task.CompletedTask;
            
        return new(TelemetryKey, lifecyclesCounter.SpaceWideCount(spaceId));
    }

    public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
            
        return new(TelemetryKey, lifecyclesCounter.SystemWideCount());
    }
}

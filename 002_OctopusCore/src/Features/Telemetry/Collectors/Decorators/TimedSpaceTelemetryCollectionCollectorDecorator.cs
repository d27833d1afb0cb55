/*
 * Wraps a space collector that returns a dictionary, so each call runs through
 * ITimedCollectorExecutor. The executor times the inner call and warns when it is slow. The
 * context text names the space being collected, or says all spaces, for the log message.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.Decorators;

public class TimedSpaceTelemetryCollectionCollectorDecorator : ISpaceTelemetryCollectionCollector
{
    readonly ISpaceTelemetryCollectionCollector inner;
    readonly ITimedCollectorExecutor executor;

    public TimedSpaceTelemetryCollectionCollectorDecorator(ISpaceTelemetryCollectionCollector inner, ITimedCollectorExecutor executor)
    {
        // The key is copied once from the inner collector, so the decorator reports under the same
        // key.
        TelemetryKey = inner.TelemetryKey;
        this.inner = inner;
        this.executor = executor;
    }

    public string TelemetryKey { get; }

    public async Task<Dictionary<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        // The inner collector, not the decorator, is passed, so a slow-call warning names the
        // wrapped type.
        return await executor.ExecuteWithTimer(
            async ct => await inner.CollectForSpace(spaceId, ct),
            inner,
            $"For space {spaceId}",
            cancellationToken
        );
    }

    public async Task<Dictionary<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        return await executor.ExecuteWithTimer(
            async ct => await inner.CollectForAllSpaces(ct),
            inner,
            "For all spaces",
            cancellationToken
        );
    }
}

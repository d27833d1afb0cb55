/*
 * Wraps a space collector that returns a single key/value pair, so both per-space and all-spaces
 * collection run through ITimedCollectorExecutor. The executor times each inner call and warns
 * when it is slow.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.Decorators;

public class TimedSpaceTelemetryCollectorDecorator : ISpaceTelemetryCollector
{
    readonly ISpaceTelemetryCollector inner;
    readonly ITimedCollectorExecutor executor;

    public TimedSpaceTelemetryCollectorDecorator(ISpaceTelemetryCollector inner, ITimedCollectorExecutor executor)
    {
        // The key comes from the inner collector, so callers see the same key with or without the
        // wrapper.
        TelemetryKey = inner.TelemetryKey;
        this.inner = inner;
        this.executor = executor;
    }

    public string TelemetryKey { get; }

    public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        // Passing inner makes the warning carry the wrapped collector's type name and key; the
        // space id goes into the context text.
        return await executor.ExecuteWithTimer(
            async ct => await inner.CollectForSpace(spaceId, ct),
            inner,
            $"For space {spaceId}",
            cancellationToken
        );
    }

    public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        return await executor.ExecuteWithTimer(
            async ct => await inner.CollectForAllSpaces(ct),
            inner,
            "For all spaces",
            cancellationToken
        );
    }
}

/*
 * Wraps a system-wide collector that returns one key/value pair, so Collect runs through
 * ITimedCollectorExecutor. The executor times the call and warns with the wrapped collector's type
 * name when it is slow.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Features.Telemetry.Collectors.Decorators;

public class TimedSystemTelemetryCollectorDecorator : ISystemTelemetryCollector
{
    readonly ISystemTelemetryCollector inner;
    readonly ITimedCollectorExecutor executor;

    public TimedSystemTelemetryCollectorDecorator(ISystemTelemetryCollector inner, ITimedCollectorExecutor executor)
    {
        TelemetryKey = inner.TelemetryKey;
        this.inner = inner;
        this.executor = executor;
    }

    public string TelemetryKey { get; }

    public async Task<KeyValuePair<string, object>> Collect(CancellationToken cancellationToken)
    {
        return await executor.ExecuteWithTimer(
            async ct => await inner.Collect(ct),
            inner,
            "For system",
            cancellationToken
        );
    }
}

/*
 * Wraps a system-wide collector that returns a dictionary, so its single Collect call runs through
 * ITimedCollectorExecutor. The executor times the call and logs a warning with the context "For
 * system" when it is slow.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Features.Telemetry.Collectors.Decorators;

public class TimedSystemTelemetryCollectionCollectorDecorator : ISystemTelemetryCollectionCollector
{
    readonly ISystemTelemetryCollectionCollector inner;
    readonly ITimedCollectorExecutor executor;

    public TimedSystemTelemetryCollectionCollectorDecorator(ISystemTelemetryCollectionCollector inner, ITimedCollectorExecutor executor)
    {
        this.inner = inner;
        this.executor = executor;
        TelemetryKey = inner.TelemetryKey;
    }

    public string TelemetryKey { get; }

    public async Task<Dictionary<string, object>> Collect(CancellationToken cancellationToken)
    {
        // The cancellation token is handed to the executor, which forwards it to the inner call.
        return await executor.ExecuteWithTimer(
            async ct => await inner.Collect(ct),
            inner,
            "For system",
            cancellationToken
        );
    }
}

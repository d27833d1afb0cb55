/*
 * Runs a collector's action, times it with Stopwatch timestamps, and passes the result back
 * unchanged. If the run takes 15 seconds or more, it logs a warning with the telemetry key, the
 * collector's type name and the caller's context text.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace Octopus.Core.Features.Telemetry.Collectors.Decorators;

public class TimedCollectorExecutor(ILogger logger) : ITimedCollectorExecutor
{
    public async Task<T> ExecuteWithTimer<T>(Func<CancellationToken, Task<T>> action, ITelemetryCollector collector, string additionalContextMessage, CancellationToken cancellationToken)
    {
        var startTimestamp = Stopwatch.GetTimestamp();

        // If the action throws, the exception propagates from here and no timing is logged.
        var result = await action(cancellationToken);

        var elapsed = Stopwatch.GetElapsedTime(startTimestamp);
        if (elapsed >= TimeSpan.FromMilliseconds(15 * 1000)) // log anything over 15 seconds
            logger.Warning("Telemetry for {TelemetryKey}, took {ElapsedMilliseconds}ms to collect by {Collector}. {AdditionalContextMessage}",
                collector.TelemetryKey,
                (long)elapsed.TotalMilliseconds,
                collector.GetType().Name,
                additionalContextMessage);

        return result;
    }
}

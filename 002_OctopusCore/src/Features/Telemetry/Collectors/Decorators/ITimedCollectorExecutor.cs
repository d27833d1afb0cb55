/*
 * Runs a collector's action under a timer, with optional extra context text. The action is given a
 * cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Features.Telemetry.Collectors.Decorators;

public interface ITimedCollectorExecutor
{
    Task<T> ExecuteWithTimer<T>(Func<CancellationToken, Task<T>> action, ITelemetryCollector collector, string? additionalContextMessage, CancellationToken cancellationToken);
}

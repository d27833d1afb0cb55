/*
 * Gathers telemetry into a dictionary, sends it, and cleans up. Both asynchronous calls take the
 * log to write to.
 */
#nullable enable
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Diagnostics;

namespace Octopus.Core.Features.Telemetry;

public interface ITelemetryService
{
    Task<Dictionary<string, object>> GetTelemetry(ILog log, CancellationToken cancellationToken);
    Task SendTelemetry(ILog log, CancellationToken cancellationToken);
    void CleanUp();
}

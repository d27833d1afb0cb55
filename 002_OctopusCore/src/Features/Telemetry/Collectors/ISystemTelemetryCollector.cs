/*
 * A system-wide collector that returns one telemetry key-value pair.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Features.Telemetry.Collectors;

public interface ISystemTelemetryCollector : ITelemetryCollector
{
    Task<KeyValuePair<string, object>> Collect(CancellationToken cancellationToken);
}

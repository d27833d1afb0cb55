/*
 * A system-wide collector that returns many telemetry values as a dictionary, rather than a single
 * pair.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Features.Telemetry.Collectors;

public interface ISystemTelemetryCollectionCollector : ITelemetryCollector
{
    Task<Dictionary<string, object>> Collect(CancellationToken cancellationToken);
}

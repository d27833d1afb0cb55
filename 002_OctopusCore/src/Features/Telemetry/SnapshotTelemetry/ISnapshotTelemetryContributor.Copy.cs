/*
 * Contributes an array of snapshot telemetry instances when asked, asynchronously.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Features.Telemetry.SnapshotTelemetry;

public interface ISnapshotTelemetryContributor
{
    Task<SnapshotTelemetryInstance[]> Contribute(CancellationToken cancellationToken);
}

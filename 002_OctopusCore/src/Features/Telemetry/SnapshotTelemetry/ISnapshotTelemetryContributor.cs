/*
 * Contract for sources whose instances the snapshot service gathers into one batch.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Features.Telemetry.SnapshotTelemetry;

public interface ISnapshotTelemetryContributor
{
    Task<SnapshotTelemetryInstance[]> Contribute(CancellationToken cancellationToken);
}

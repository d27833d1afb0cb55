/*
 * Registers the snapshot service under the name Snapshot and always allows sending; whether data
 * actually leaves is decided later by the setting checked in SendBatch.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Features.Telemetry.SnapshotTelemetry
{
    public class SnapshotTelemetryServiceDefinition : ITelemetryServiceDefinition
    {
        public ValueTask<bool> ShouldSend(CancellationToken cancellationToken)
        {
            return ValueTask.FromResult(true);
        }

        public Type ServiceType => typeof(SnapshotTelemetryService);

        public string Name => "Snapshot";
    }
}

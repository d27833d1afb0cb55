using System.Collections.Generic;

namespace Octopus.Core.Features.Telemetry.SnapshotTelemetry
{
    /// <summary>
    /// Serialised as the whole request body with camelCase names. Version is part of that payload,
    /// so changing it changes what the receiving service sees.
    /// </summary>
    public class SnapshotTelemetryBatch
    {
        readonly List<SnapshotTelemetryInstance> events = new List<SnapshotTelemetryInstance>();

        public SnapshotTelemetryBatch(long uploadTimeEpoch)
        {
            UploadTimeEpoch = uploadTimeEpoch;
        }

        /// <summary>
        /// Time in Unix epoch milliseconds, at which the batch would would have been uploaded.
        /// This is used to sanity check the times of each event vs. the time the batch was generated
        /// </summary>
        public long UploadTimeEpoch { get; private set; }

        public IReadOnlyList<SnapshotTelemetryInstance> Events => events;

        public string Version => "2";

        /// <summary>
        /// Appends without de-duplication; adding the same instances twice sends them twice.
        /// </summary>
        public void AddEvents(IEnumerable<SnapshotTelemetryInstance> instances)
        {
            events.AddRange(instances);
        }
    }
}

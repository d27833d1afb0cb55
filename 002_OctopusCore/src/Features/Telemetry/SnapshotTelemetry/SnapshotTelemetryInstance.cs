/*
 * Holds one named telemetry record: an arbitrary data payload, its epoch timestamp and string
 * attributes. WithAttribute overwrites an existing key and returns the same instance, so calls can
 * be chained and a later value replaces an earlier one.
 */
using System.Collections.Generic;

namespace Octopus.Core.Features.Telemetry.SnapshotTelemetry
{
    public class SnapshotTelemetryInstance
    {
        public Dictionary<string, string> Attributes { get; private set; } = new Dictionary<string, string>();

        public SnapshotTelemetryInstance(string name, object data, long timestamp)
        {
            Name = name;
            Data = data;
            TimestampEpoch = timestamp;
        }

        public string Name { get; private set; }
        public object Data { get; private set; }
        public long TimestampEpoch { get; private set; }

        public SnapshotTelemetryInstance WithAttribute(string name, string value)
        {
            Attributes[name] = value;
            return this;
        }
    }
}

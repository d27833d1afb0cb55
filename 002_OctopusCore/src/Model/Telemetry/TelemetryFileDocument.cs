/*
 * A persistable document that exposes only a read-only Id.
 */
using Octopus.Data.Model;

namespace Octopus.Core.Model.Telemetry;

public class TelemetryFileDocument : ICanBePersisted, IId
{
    public string Id { get; }
}

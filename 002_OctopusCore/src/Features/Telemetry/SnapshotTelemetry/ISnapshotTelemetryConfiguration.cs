/*
 * Reports whether snapshot telemetry should be sent. The suppression notes that it is supplied as
 * a dependency parameter.
 */
using System.Diagnostics.CodeAnalysis;

namespace Octopus.Core.Features.Telemetry.SnapshotTelemetry;

[SuppressMessage("ReSharper", "UnusedMember.Global", Justification = "This is used as a DependencySupplied parameter.")]
public interface ISnapshotTelemetryConfiguration
{
    bool SendSnaphotTelemetry { get; }
}

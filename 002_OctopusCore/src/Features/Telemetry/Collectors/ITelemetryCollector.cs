/*
 * Base contract for every collector: the telemetry key it uses.
 */
namespace Octopus.Core.Features.Telemetry.Collectors;

public interface ITelemetryCollector
{
    string TelemetryKey { get; }
}

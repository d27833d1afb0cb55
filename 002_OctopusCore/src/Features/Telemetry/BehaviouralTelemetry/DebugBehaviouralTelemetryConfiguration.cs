/*
 * Reads the telemetry debug flag from an environment variable.
 */
namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry;

public class DebugBehaviouralTelemetryConfiguration : IDebugBehaviouralTelemetryConfiguration
{
    /// <summary>
    /// "true" or "True" gives true; an unset variable or "yes" gives false.
    /// </summary>
    public bool IsDebugEnabled => Environment.GetEnvironmentVariable("Octopus__Telemetry__DebugEnabled") is { } value && bool.TryParse(value, out var result) && result;
}

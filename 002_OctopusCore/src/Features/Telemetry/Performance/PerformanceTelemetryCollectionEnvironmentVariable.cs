/*
 * Reads a boolean environment variable to decide whether performance telemetry collection is
 * disabled, with false as the default.
 */
using Octopus.Core.Properties;

namespace Octopus.Core.Features.Telemetry.Performance
{
    public static class PerformanceTelemetryCollectionEnvironmentVariable
    {
        public static bool IsDisabled => EnvironmentVariables.TryGetOrDefault("OCTOPUS__Telemetry__DisablePerformanceTelemetryCollection", false);
    }
}

/*
 * Mutable holder for the last polled value of the force-sample toggle.
 */
using Octopus.FeatureToggles;

namespace CalvaDor.Infrastructure.OpenTelemetry;

public class CachedOpenTelemetryForceSampleToggle
{
    public bool IsEnabled { get; set; }
}

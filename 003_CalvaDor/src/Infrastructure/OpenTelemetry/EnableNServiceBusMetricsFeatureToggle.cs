/*
 * Declares a feature toggle that is read only from environment variables, with owner and
 * removal-deadline metadata.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Infrastructure.OpenTelemetry;

public class EnableNServiceBusMetricsFeatureToggle : EnvironmentVariableOnlyFeatureToggle
{
    public override string Owner => "Executions Foundations Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2026);
}

/*
 * Declares an environment-variable-only feature toggle for message bus metrics, with its owning
 * team and removal deadline.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Infrastructure.MessageBus;

public class MessageBusMetricsFeatureToggle : EnvironmentVariableOnlyFeatureToggle
{
    public override string Owner => "Backend Foundations Team";

    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
}

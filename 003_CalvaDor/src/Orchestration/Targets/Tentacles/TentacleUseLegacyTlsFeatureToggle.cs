/*
 * Declares a feature toggle on the EnvironmentVariableOnlyFeatureToggle base that defaults to
 * false and records an owner and a planned removal deadline.
 */
using Octopus.FeatureToggles;
using NodaTime;

namespace CalvaDor.Orchestration.Targets.Tentacles;

public class TentacleUseLegacyTlsFeatureToggle : EnvironmentVariableOnlyFeatureToggle
{
    public override string Owner => "Executions Foundations Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);
    public override bool DefaultValue => false;
}

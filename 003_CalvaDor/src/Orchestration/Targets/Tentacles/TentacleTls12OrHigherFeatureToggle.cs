/*
 * Declares a feature toggle that is off by default; unlike the SHA-1 toggle, it takes no toggle
 * source and sets no slug.
 */
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.Targets.Tentacles;

public class TentacleTls12OrHigherFeatureToggle : EnvironmentVariableOnlyFeatureToggle
{
    public TentacleTls12OrHigherFeatureToggle()
    {
    }

    public override string Owner => "Executions Foundations Team";
    public override NodaTime.Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2026);
    public override bool DefaultValue => false;
}

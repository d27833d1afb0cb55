/*
 * Feature switch read only from an environment variable; it stays off unless that variable turns
 * it on.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.ServerTasks.FeatureToggles;

public class BashParametersArrayFeatureToggle : EnvironmentVariableOnlyFeatureToggle
{
    public override string Owner => "Fire and Motion Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2026);

    public override bool DefaultValue => false;
}

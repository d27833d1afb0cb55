/*
 * Defines a feature toggle that can only be set through an environment variable, is off by
 * default, and names an owner and a removal deadline.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.Workers;

public class UseFrozenWorkerLeasingSubControllerAndFrozenWorkerLeaserFeatureToggle : EnvironmentVariableOnlyFeatureToggle
{
    public override string Owner => "Server at Scale Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2024);
    public override bool DefaultValue => false;
}

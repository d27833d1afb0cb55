/*
 * Feature toggle that is off by default and set only through an environment variable; it has a
 * named owner and a removal deadline at the end of a fourth quarter.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Orca;
#nullable enable

public class UseOrcaProxyFeatureToggle : EnvironmentVariableOnlyFeatureToggle
{
    public override string Owner => "Cloud Platform Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2026);
    public override bool DefaultValue => false;
}

/*
 * Feature toggle read only from environment variables and off by default, with an owning team and
 * a removal deadline.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Licensing;

public class IsGracePeriodEnabledFeatureToggle : EnvironmentVariableOnlyFeatureToggle
{
    public override string Owner => "Fire and Motion Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2025);
    public override bool DefaultValue => false;
}

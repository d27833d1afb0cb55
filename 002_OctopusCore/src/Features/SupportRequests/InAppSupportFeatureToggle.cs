/*
 * Defines the instance-level toggle for in-app support. It is off by default, and it declares an
 * owner and a removal deadline taken from the shared significant-dates helper.
 */
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.SupportRequests;

public class InAppSupportFeatureToggle : InstanceFeatureToggle
{
    public InAppSupportFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
    {
    }

    public override string Owner => "Fire and Motion Team";
    public override NodaTime.Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
    public override bool DefaultValue => false;
}

/*
 * Declares the in-app messaging feature toggle, handing the toggle source to the base class and
 * supplying its owner, removal deadline and slug.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Frontend;

public class InAppMessagingFeatureToggle : OctopusFeatureToggle
{
    public InAppMessagingFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Owner => "Frontend Foundations Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);

    public override string Slug => "in-app-messaging";
}

/*
 * Declares the "new-loading-animation" feature toggle, which is read through the injected toggle
 * source. It has a false default value, a named owning team and a removal deadline at the end of a
 * quarter.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Frontend;

public class NewLoadingAnimationFeatureToggle : OctopusFeatureToggle
{
    public NewLoadingAnimationFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string? Owner => "Frontend Foundations Team";

    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);

    public override string Slug => "new-loading-animation";

    public override bool DefaultValue => false;
}

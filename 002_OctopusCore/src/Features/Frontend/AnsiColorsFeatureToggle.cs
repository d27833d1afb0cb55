/*
 * Declares the "ansi-colors" feature toggle, which is read through the injected toggle source. It
 * has a false default value, a named owning team and a removal deadline at the end of a quarter.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Frontend;

public class AnsiColorsFeatureToggle : OctopusFeatureToggle
{
    public AnsiColorsFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string? Owner => "Frontend Foundations Team";

    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2026);

    public override string Slug => "ansi-colors";

    public override bool DefaultValue => false;
}

/*
 * Defines a feature toggle that passes its source to the base class, is keyed by its slug,
 * defaults to on and is marked for removal by a fixed deadline.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.FeatureToggles;

public class ShowMissingVariablesIconFeatureToggle : OctopusFeatureToggle
{
    public ShowMissingVariablesIconFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Owner => "Fire and Motion Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2026);

    public override string Slug => "show-missing-variables-icon";

    public override bool DefaultValue => true;
}

/*
 * Declares the instance-wide feature toggle for SCIM, which is on by default unless the toggle
 * source overrides it, with a set removal deadline.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Scim.FeatureToggles;

public class ScimFeatureToggle : InstanceFeatureToggle
{
    public ScimFeatureToggle(IInstanceFeatureToggleSource source) : base(source)
    {
    }

    public override string Owner => "Cloud Authentication";

    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2026);

    public override bool DefaultValue => true;
}

/*
 * Declares an instance feature toggle that is on unless configured otherwise, because DefaultValue
 * is overridden to true; its removal deadline comes from FeatureToggleSignificantDates.EndOfQ4.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Model.Toggles;

public class FeatureTogglePublishingFeatureToggle : InstanceFeatureToggle
{
    public FeatureTogglePublishingFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
    {
    }

    public override string Owner => "Backend Foundations Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(9999);
    public override bool DefaultValue => true;
}

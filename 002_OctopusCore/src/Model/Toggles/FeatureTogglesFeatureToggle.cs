/*
 * Declares an instance feature toggle that keeps the base class's default value; its removal
 * deadline comes from FeatureToggleSignificantDates.EndOfQ4.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Model.FeatureToggles;

public class FeatureTogglesFeatureToggle : InstanceFeatureToggle
{
    public FeatureTogglesFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
    {
    }

    public override string Owner => "Backend Foundations Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2024);
}

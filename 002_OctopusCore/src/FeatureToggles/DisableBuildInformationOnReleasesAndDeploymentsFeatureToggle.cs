/*
 * Declares an instance-level feature toggle whose state comes from the configuration source handed
 * to the base class, and which names an owner and a removal deadline.
 */
using Octopus.FeatureToggles;

namespace Octopus.Core.FeatureToggles
{
    public class DisableBuildInformationOnReleasesAndDeploymentsFeatureToggle : InstanceFeatureToggle
    {
        public DisableBuildInformationOnReleasesAndDeploymentsFeatureToggle(IInstanceFeatureToggleSource config) : base(config) { }
        public override string Owner => "Fire and Motion Team";
        public override NodaTime.Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2026);
    }
}

/*
 * Declares an instance-level feature toggle that is on by default, naming an owning team and a
 * planned removal deadline that the toggle base type reads.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.BuiltInFeed
{
    public class DecoupleReleasesFromBuiltInPackageRetentionFeatureToggle : InstanceFeatureToggle
    {
        // Added in 2025.4
        public DecoupleReleasesFromBuiltInPackageRetentionFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
        {
        }

        public override string Owner => "Fire and Motion Team";

        public override bool DefaultValue => true;

        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
    }
}

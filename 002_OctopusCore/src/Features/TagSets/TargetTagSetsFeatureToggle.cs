/*
 * Defines an instance-level feature toggle that defaults to off and is read by
 * TargetTagSetValidator to turn on its Target tag name checks; the constructor passes the
 * configuration source to the base class.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.TagSets
{
    public class TargetTagSetsFeatureToggle : InstanceFeatureToggle
    {
        public TargetTagSetsFeatureToggle(IInstanceFeatureToggleSource config) : base(config) { }

        public override string Owner => "Fire and Motion Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);
        public override bool DefaultValue => false;

        public override string FollowUp => "Drop the feature toggle once this has been toggled on and released in GA";
    }
}

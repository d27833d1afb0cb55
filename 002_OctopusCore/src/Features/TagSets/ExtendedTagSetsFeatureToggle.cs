/*
 * Declares the extended-tag-sets toggle read by CreateTagSetCommandHandler. It defaults to on, so
 * creation honours the command's type and scopes unless the toggle is switched off.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.TagSets
{
    public class ExtendedTagSetsFeatureToggle(IOctopusFeatureToggleSource config) : OctopusFeatureToggle(config)
    {
        public override string Owner => "Fire and Motion Team";

        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2026);

        public override string Slug => "extended-tag-sets";

        public override bool DefaultValue => true;
    }
}

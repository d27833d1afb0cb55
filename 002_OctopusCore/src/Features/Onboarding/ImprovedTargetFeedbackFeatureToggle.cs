/*
 * Declares the improved-target-feedback OctopusFeatureToggle, with its owning team, a removal
 * deadline from FeatureToggleSignificantDates.EndOfQ4 and a default value of true; the constructor
 * only forwards its source.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Onboarding
{
    public class ImprovedTargetFeedbackFeatureToggle : OctopusFeatureToggle
    {
        public ImprovedTargetFeedbackFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
        {
        }

        public override string Owner => "Product Growth Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
        public override string Slug => "improved-target-feedback";
        public override bool DefaultValue => true;
    }
}

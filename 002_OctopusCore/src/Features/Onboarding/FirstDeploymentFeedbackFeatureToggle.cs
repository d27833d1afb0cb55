/*
 * Declares an instance-level toggle from an instance toggle source with an owner and a removal
 * deadline. It overrides its default to false.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Onboarding
{
    public class FirstDeploymentFeedbackFeatureToggle : InstanceFeatureToggle
    {
        public FirstDeploymentFeedbackFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
        {
        }

        public override bool DefaultValue => false;

        public override string Owner => "Product Growth Team";

        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2025);
    }
}

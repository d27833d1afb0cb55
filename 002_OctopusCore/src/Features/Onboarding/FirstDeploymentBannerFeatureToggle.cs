/*
 * Declares an instance-level toggle from an instance toggle source; it sets only an owner and a
 * removal deadline, inheriting its slug and default from the base.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Onboarding
{
    public class FirstDeploymentBannerFeatureToggle : InstanceFeatureToggle
    {
        public FirstDeploymentBannerFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
        {
        }

        public override string Owner => "Product Growth Team";

        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2025);
    }
}

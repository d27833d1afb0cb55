/*
 * Declares the trial-expiration-visibility OctopusFeatureToggle, with its owning team and a
 * removal deadline from FeatureToggleSignificantDates.EndOfQ4; its DefaultValue is false, and the
 * constructor only forwards its source.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Onboarding
{
    public class TrialExpirationVisibilityFeatureToggle : OctopusFeatureToggle
    {
        public TrialExpirationVisibilityFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
        {
        }

        public override string Owner => "Product Growth Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
        public override string Slug => "trial-expiration-visibility";
        public override bool DefaultValue => false;
    }
}

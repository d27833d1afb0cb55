/*
 * Per-instance feature toggle, read through the injected toggle source, that decides whether
 * ContentSecurityPolicyGenerator adds a base-uri directive to the policy.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Web.Infrastructure.Headers
{
    public class BaseUriFeatureToggle : InstanceFeatureToggle
    {
        public BaseUriFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
        {
        }

        public override string Owner => "Fire and Motion Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
    }
}

/*
 * Feature toggle for rate limiting that, per its base class, is set only through an environment
 * variable.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Web.Infrastructure.RateLimiting
{
    public class RateLimitingFeatureToggle : EnvironmentVariableOnlyFeatureToggle
    {
        public override string Owner => "Backend Foundations Team";

        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2026);
    }
}

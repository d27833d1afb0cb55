/*
 * Declares an instance feature toggle, enabled by default, that governs reading API keys from the
 * Authorization header. It names an owning team and a removal deadline.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Web.Infrastructure.Authentication
{
    public class ApiKeyInAuthorizationHeaderFeatureToggle : InstanceFeatureToggle
    {
        public ApiKeyInAuthorizationHeaderFeatureToggle(IInstanceFeatureToggleSource source) : base(source)
        {
        }

        public override string Owner => "Cloud Authentication";

        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2026);

        public override bool DefaultValue => true;
    }
}

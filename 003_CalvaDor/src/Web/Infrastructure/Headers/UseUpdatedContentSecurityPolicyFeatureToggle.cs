/*
 * Declares an instance-wide feature toggle for an updated content security policy. It reads its
 * state from the injected source and is off unless configured otherwise.
 */
using Octopus.FeatureToggles;
using NodaTime;

namespace CalvaDor.Web.Infrastructure.Headers
{
    public class UseUpdatedContentSecurityPolicyFeatureToggle : InstanceFeatureToggle
    {
        public UseUpdatedContentSecurityPolicyFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
        {
        }

        /// <summary>
        /// Off unless the instance toggle source turns it on.
        /// </summary>
        public override bool DefaultValue => false;

        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2024);

        public override string Owner => "Fire and Motion Team";
    }
}

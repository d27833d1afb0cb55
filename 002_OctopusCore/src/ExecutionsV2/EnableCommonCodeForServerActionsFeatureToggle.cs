/*
 * Declares the feature toggle under the slug below, with its owner and removal deadline, passing
 * the injected source unchanged to the base class.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.ExecutionsV2
{
    public class EnableCommonCodeForServerActionsFeatureToggle : OctopusFeatureToggle
    {
        public EnableCommonCodeForServerActionsFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
        {
        }

        public override string Owner => "Executions Foundations Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
        public override string Slug => "enable-common-code-for-server-actions";
        /// <summary>
        /// Overrides the default to true, unlike the toggles here that keep the base class's
        /// default.
        /// </summary>
        public override bool DefaultValue => true;
    }
}

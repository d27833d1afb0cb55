/*
 * Declares a feature toggle that is on by default and reads its value through the source passed to
 * the base class. It also names an owning team and a removal deadline taken from
 * FeatureToggleSignificantDates.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.ServerTasks.ExecutionsV2Compatibility.AnomalyDetection.Rules
{
    public class EepsRuleDontExcludeDeploymentsWith1StepWithTooMuchStepOverheadCompatibilityRuleFeatureToggle : OctopusFeatureToggle
    {
        public EepsRuleDontExcludeDeploymentsWith1StepWithTooMuchStepOverheadCompatibilityRuleFeatureToggle(IOctopusFeatureToggleSource source) : base(source) { }

        public override string Owner => "Server at Scale Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
        /// <summary>
        /// The slug is the key that identifies this toggle, so changing it detaches any stored
        /// setting from this class.
        /// </summary>
        public override string Slug => "eeps-rule-dont-exclude-deployments-with-1-step-with-too-much-step-overhead-compatibility-rule";
        public override bool DefaultValue => true;
    }
}

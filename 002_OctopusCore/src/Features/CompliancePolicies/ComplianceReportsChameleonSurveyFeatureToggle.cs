/*
 * Defines a feature toggle that is on by default, with a slug, an owning team and a removal
 * deadline; the toggle source is passed straight to the base class.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.CompliancePolicies
{
    /// <summary>
    /// Flows Chameleon survey control on/off and frequency
    /// </summary>
    public class ComplianceReportsChameleonSurveyFeatureToggle : OctopusFeatureToggle
    {
        public ComplianceReportsChameleonSurveyFeatureToggle(IOctopusFeatureToggleSource source) : base(source) { }

        public override string Slug => "compliance-reports-chameleon-survey";
        public override bool DefaultValue => true;
        public override string Owner => "Modelling at Scale Team";
        /// <summary>
        /// The deadline comes from the shared helper for significant toggle dates rather than a
        /// literal.
        /// </summary>
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);
    }
}

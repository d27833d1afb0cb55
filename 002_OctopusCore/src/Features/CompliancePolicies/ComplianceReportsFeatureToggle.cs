/*
 * Defines a toggle that is on by default and has the same owner and removal deadline as the survey
 * toggle, differing only in its slug.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.CompliancePolicies
{
    public class ComplianceReportsFeatureToggle : OctopusFeatureToggle
    {
        public ComplianceReportsFeatureToggle(IOctopusFeatureToggleSource source) : base(source) { }

        public override string Slug => "compliance-reports";
        public override bool DefaultValue => true;
        public override string Owner => "Modelling at Scale Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);
    }
}

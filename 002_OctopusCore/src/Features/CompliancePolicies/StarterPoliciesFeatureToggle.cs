/*
 * Defines the "starter-policies" feature toggle, which is off by default and read through the
 * injected toggle source, along with its owner and removal deadline.
 */
using NodaTime;
using Octopus.Core.FeatureToggles;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.CompliancePolicies;

public class StarterPoliciesFeatureToggle : OctopusFeatureToggle
{
    public StarterPoliciesFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Slug => "starter-policies";
    public override bool DefaultValue => false;
    public override string Owner => "Modelling at Scale Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);
}

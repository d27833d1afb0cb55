/*
 * Defines a feature toggle identified by its slug, with an owning team and a removal deadline
 * taken from FeatureToggleSignificantDates; the toggle source passed in is handed to the base
 * class.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.PipelineSelector;

public class DisableEepsRuleEnterpriseLicenseFeatureToggle : OctopusFeatureToggle
{
    public DisableEepsRuleEnterpriseLicenseFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Owner => "Server at Scale Team";

    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);

    public override string Slug => "disable-eeps-rule-enterprise-license";
}

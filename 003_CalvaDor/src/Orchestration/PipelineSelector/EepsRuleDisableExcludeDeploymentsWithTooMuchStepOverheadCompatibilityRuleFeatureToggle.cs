/*
 * Declares a feature toggle identified by its slug, with an owner and a removal deadline. It
 * overrides the default to true, and its state comes from the source passed to the base class.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.PipelineSelector;

public class EepsRuleDisableExcludeDeploymentsWithTooMuchStepOverheadCompatibilityRuleFeatureToggle : OctopusFeatureToggle
{
    public EepsRuleDisableExcludeDeploymentsWithTooMuchStepOverheadCompatibilityRuleFeatureToggle(
        IOctopusFeatureToggleSource source) : base(source) { }
    
    public override string Owner => "Executions Foundations Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
    /// <summary>
    /// An explicit override to true here, unlike several sibling toggles that inherit the base
    /// default.
    /// </summary>
    public override bool DefaultValue => true;
    public override string Slug => "eeps-rule-disable-exclude-deployments-with-too-much-step-overhead-compatibility-rule";
}

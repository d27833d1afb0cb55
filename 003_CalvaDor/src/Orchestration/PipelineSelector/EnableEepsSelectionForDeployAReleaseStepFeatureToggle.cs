/*
 * Declares a feature toggle keyed by its slug, with an owner and a removal deadline. It overrides
 * the default to true, and its state is read through the toggle source given to the base class.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.PipelineSelector;

public class EnableEepsSelectionForDeployAReleaseStepFeatureToggle : OctopusFeatureToggle
{
    public EnableEepsSelectionForDeployAReleaseStepFeatureToggle(IOctopusFeatureToggleSource source) : base(source) { }
    
    public override string Owner => "Executions Foundations Team";
    public override bool DefaultValue => true;
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2026);
    public override string Slug => "enable-eeps-selection-for-deploy-a-release-step";
}

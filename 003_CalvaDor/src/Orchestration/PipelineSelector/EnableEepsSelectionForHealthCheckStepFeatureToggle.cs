/*
 * Declares a feature toggle identified by its slug, with an owner and a removal deadline. It sets
 * its default explicitly to false, and its state comes from the source given to the base class.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.PipelineSelector;

public class EnableEepsSelectionForHealthCheckStepFeatureToggle : OctopusFeatureToggle
{
    public EnableEepsSelectionForHealthCheckStepFeatureToggle(IOctopusFeatureToggleSource source) : base(source) { }
    
    public override string Owner => "Executions Foundations Team";
    public override bool DefaultValue => false;
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
    public override string Slug => "enable-eeps-selection-for-health-check-step";
}

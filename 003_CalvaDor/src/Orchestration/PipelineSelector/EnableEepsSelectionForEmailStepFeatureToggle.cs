/*
 * Declares a feature toggle identified by its slug, with an owner and a removal deadline. Its
 * default is overridden to true, and its state comes from the injected toggle source.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.PipelineSelector;

public class EnableEepsSelectionForEmailStepFeatureToggle : OctopusFeatureToggle
{
    public EnableEepsSelectionForEmailStepFeatureToggle(IOctopusFeatureToggleSource source) : base(source) { }
    
    public override string Owner => "Executions Foundations Team";
    public override bool DefaultValue => true;
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ3(2025);
    public override string Slug => "enable-eeps-selection-for-email-step";
}

/*
 * Declares a feature toggle keyed by its slug, with an owner and a removal deadline. It inherits
 * the base class default value, and its state comes from the toggle source passed to the
 * constructor.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.PipelineSelector;

public class EnableEepsSelectionForManualInterventionStepFeatureToggle : OctopusFeatureToggle
{
    public EnableEepsSelectionForManualInterventionStepFeatureToggle(IOctopusFeatureToggleSource source) : base(source) { }
    
    public override string Owner => "Executions Foundations Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
    public override string Slug => "enable-eeps-selection-for-manual-intervention-step";
}

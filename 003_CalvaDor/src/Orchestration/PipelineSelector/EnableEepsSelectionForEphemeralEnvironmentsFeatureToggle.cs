/*
 * Declares a feature toggle keyed by its slug, with an owner and a removal deadline. It overrides
 * the default value to true, and its state is read from the source passed to the base class.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.PipelineSelector;

public class EnableEepsSelectionForEphemeralEnvironmentsFeatureToggle : OctopusFeatureToggle
{
    public EnableEepsSelectionForEphemeralEnvironmentsFeatureToggle(IOctopusFeatureToggleSource source) : base(source) { }
    
    public override string Owner => "Executions Foundations Team";
    public override bool DefaultValue => true;
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);
    public override string Slug => "enable-eeps-selection-for-ephemeral-environments";
}

/*
 * Declares a feature toggle identified by its slug, with an owner and a removal deadline. It
 * overrides the default to true, and its state is read from the source passed to the base class.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.PipelineSelector;

public class EnableMessageHandlerTimeoutsFeatureToggle : OctopusFeatureToggle
{
    public EnableMessageHandlerTimeoutsFeatureToggle(IOctopusFeatureToggleSource source) : base(source) { }
    
    public override string Owner => "Executions Foundations Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2026);
    public override string Slug => "enable-message-handler-timeouts";
    public override bool DefaultValue => true;
}

/*
 * Declares a feature toggle identified by its slug, with an owner and a removal deadline. The
 * default is overridden to true, and its state is read through the source handed to the base class
 * during construction.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.PipelineSelector;

public class EnableEepsSelectionForJiraServiceDeskChangeRequestStepFeatureToggle : OctopusFeatureToggle
{
    public EnableEepsSelectionForJiraServiceDeskChangeRequestStepFeatureToggle(IOctopusFeatureToggleSource source) : base(source) { }
    
    public override string Owner => "Executions Foundations Team";
    public override bool DefaultValue => true;
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);
    public override string Slug => "enable-eeps-selection-for-jira-service-desk-change-request-step";
}

/*
 * Declares a feature toggle that is off by default, hands its toggle source to the base class, and
 * overrides the slug, owner, default and removal deadline members.
 */
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.PipelineSelector;

public class EnableEepsSelectionForHighRiskStepTypesFeatureToggle : OctopusFeatureToggle
{
    public EnableEepsSelectionForHighRiskStepTypesFeatureToggle(IOctopusFeatureToggleSource source) : base(
        source)
    {
    }

    public override string Owner => "Server at Scale Team";

    public override bool DefaultValue => false;

    public override NodaTime.Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);

    public override string Slug => "enable-eeps-selection-for-high-risk-step-types";
}

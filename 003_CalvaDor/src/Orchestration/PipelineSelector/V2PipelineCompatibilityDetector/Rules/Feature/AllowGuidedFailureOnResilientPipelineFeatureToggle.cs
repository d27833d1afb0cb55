/*
 * Declares the "allow-guided-failure-on-resilient-pipeline" feature toggle with an owner and a
 * removal deadline; the constructor only forwards the toggle source to OctopusFeatureToggle.
 */
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Feature;

public class AllowGuidedFailureOnResilientPipelineFeatureToggle : OctopusFeatureToggle
{
    public AllowGuidedFailureOnResilientPipelineFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Owner => "Executions Foundations Team";
    public override NodaTime.Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2026);

    public override string Slug
    {
        get { return "allow-guided-failure-on-resilient-pipeline"; }
    }

    public override bool DefaultValue
    {
        // Off unless the source supplies a value enabling it.
        get { return false; }
    }
}

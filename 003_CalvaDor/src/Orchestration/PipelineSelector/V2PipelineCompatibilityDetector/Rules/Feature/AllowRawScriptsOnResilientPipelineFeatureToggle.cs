/*
 * Declares the "allow-raw-scripts-on-resilient-pipeline" feature toggle with an owner and a
 * removal deadline; the constructor only forwards the toggle source to OctopusFeatureToggle.
 */
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Feature;

public class AllowRawScriptsOnResilientPipelineFeatureToggle : OctopusFeatureToggle
{
    public AllowRawScriptsOnResilientPipelineFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Owner => "Executions Foundations Team";
    public override NodaTime.Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);

    public override string Slug
    {
        get { return "allow-raw-scripts-on-resilient-pipeline"; }
    }

    public override bool DefaultValue
    {
        // Off unless the source supplies a value enabling it.
        get { return false; }
    }
}

/*
 * Declares a feature toggle, off by default and identified by its slug, that gates EEPS pipeline
 * selection for the Kubernetes agent. Its state comes from the injected toggle source.
 */
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.PipelineSelector;

public class EnableEepsSelectionForKubernetesAgentFeatureToggle : OctopusFeatureToggle
{
    public EnableEepsSelectionForKubernetesAgentFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Owner => "Server at Scale Team";
    public override bool DefaultValue => false;
    public override NodaTime.Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
    public override string Slug => "enable-eeps-selection-for-kubernetes-agent";
}

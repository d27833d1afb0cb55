/*
 * Declares a feature toggle keyed by its slug, with an owner and a removal deadline. Its default
 * value stays with the base class, and its state is read through the injected source.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.PipelineSelector;

public class EepsAllowUnlimitedTargetsOnV2PipelineFeatureToggle : OctopusFeatureToggle
{
    public EepsAllowUnlimitedTargetsOnV2PipelineFeatureToggle(IOctopusFeatureToggleSource source) : base(source) { }

    public override string Owner => "Executions Foundations Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
    public override string Slug => "eeps-allow-unlimited-targets-on-v2-pipeline";
}

/*
 * Declares a feature toggle keyed by its slug, with an owner, a removal deadline, a default of on
 * and a follow-up note. Its state is read through the source passed to the base class.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.PipelineSelector;

public class EepsAllowManifestsWithManyVariablesFeatureToggle : OctopusFeatureToggle
{
    public EepsAllowManifestsWithManyVariablesFeatureToggle(IOctopusFeatureToggleSource source) : base(source) { }

    public override string Owner => "Executions Foundations Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2026);
    public override string Slug => "eeps-allow-manifests-with-many-variables";
    public override bool DefaultValue => true;
    /// <summary>
    /// The 2000-variable figure in this note matches
    /// EepsConcurrencyThresholds.DefaultVariableCountThreshold.
    /// </summary>
    public override string FollowUp => "This toggle was added as part of https://issues.example/issue/EFT-60/allow-unbounded-manifest-size to allow the V2 pipeline for manifests with more than 2000 variables. Once we've confirmed that high variable counts work well in production with no issues, this toggle can be removed. Monitor for any errors or performance issues related to large variable counts in the EEPS pipeline.";
}

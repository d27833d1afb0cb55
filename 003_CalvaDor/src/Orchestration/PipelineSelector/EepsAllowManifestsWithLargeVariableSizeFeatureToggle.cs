/*
 * Declares a feature toggle keyed by its slug, with an owner, a removal deadline taken from
 * FeatureToggleSignificantDates, a default of on and a follow-up note. Its on/off state comes from
 * the source passed to the base class.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.PipelineSelector;

public class EepsAllowManifestsWithLargeVariableSizeFeatureToggle : OctopusFeatureToggle
{
    public EepsAllowManifestsWithLargeVariableSizeFeatureToggle(IOctopusFeatureToggleSource source) : base(source) { }

    public override string Owner => "Executions Foundations Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2026);
    public override string Slug => "eeps-allow-manifests-with-large-variable-size";
    public override bool DefaultValue => true;
    /// <summary>
    /// The limit named in this note is total variable size, which is separate from the
    /// variable-count limit in the sibling toggle.
    /// </summary>
    public override string FollowUp => "This toggle was added as part of https://issues.example/issue/EFT-60/allow-unbounded-manifest-size to allow the V2 pipeline for manifests with more than 500KB total variable size. Once we've confirmed that large variable sizes work well in production with no issues, this toggle can be removed. Monitor for any errors or performance issues related to large manifest sizes in the EEPS pipeline.";
}

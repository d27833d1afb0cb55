/*
 * Feature toggle for deprecating the bundled TF tool, with DefaultValue true.
 * DeprecationsApiService resolves it through a factory.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Deprecations.BundledTools;

public class DeprecateTFBundledToolFeatureToggle: OctopusFeatureToggle
{
    public override string Owner => "Modern Deployments Team";
    /// <summary>
    /// Unlike the expression-bodied members, this initializer computes the removal instant once per
    /// instance.
    /// </summary>
    public override Instant ToBeRemovedBy { get; } = FeatureToggleSignificantDates.EndOfQ1(2026);
    public DeprecateTFBundledToolFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Slug => "deprecate-tf-bundled-tool";
    public override bool DefaultValue => true;
}

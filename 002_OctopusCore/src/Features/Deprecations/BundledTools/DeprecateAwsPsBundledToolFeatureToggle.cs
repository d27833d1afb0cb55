/*
 * Feature toggle for deprecating the bundled AWS PowerShell tool, with DefaultValue true.
 * DeprecationsApiService resolves it through a factory.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Deprecations.BundledTools;

public class DeprecateAwsPsBundledToolFeatureToggle: OctopusFeatureToggle
{
    public override string Owner => "Modern Deployments Team";
    /// <summary>
    /// Unlike the expression-bodied members, this initializer computes the removal instant once per
    /// instance.
    /// </summary>
    public override Instant ToBeRemovedBy { get; } = FeatureToggleSignificantDates.EndOfQ1(2026);
    public DeprecateAwsPsBundledToolFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Slug => "deprecate-awsps-bundled-tools";
    public override bool DefaultValue => true;
}

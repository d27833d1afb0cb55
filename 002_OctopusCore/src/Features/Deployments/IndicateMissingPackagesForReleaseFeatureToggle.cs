/*
 * Feature toggle read by the slug indicate-missing-packages-for-release, with DefaultValue set to
 * true.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Deployments;

public class IndicateMissingPackagesForReleaseFeatureToggle : OctopusFeatureToggle
{
    public IndicateMissingPackagesForReleaseFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Owner => "Fire and Motion Team";
    public override bool DefaultValue => true;
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
    public override string Slug => "indicate-missing-packages-for-release";
}

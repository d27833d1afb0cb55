/*
 * Declares a feature toggle whose state comes from the injected source through the base class; the
 * overrides only supply its slug, owner and planned removal point.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.ExecutionsV2.Model;

public class ResilientCloudTargetDiscoveryFeatureToggle : OctopusFeatureToggle
{
    public ResilientCloudTargetDiscoveryFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Slug => "resilient-cloud-target-discovery";
    public override string Owner => "Executions Foundations Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
}

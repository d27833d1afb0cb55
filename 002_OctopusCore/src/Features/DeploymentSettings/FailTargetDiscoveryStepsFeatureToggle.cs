using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.DeploymentSettings;

/// <summary>
/// Fail Target Discovery Steps via Fail Step with
/// Feature Toggle to temporarily turn this feature off
/// </summary>
public class FailTargetDiscoveryStepsFeatureToggle : OctopusFeatureToggle
{
    public FailTargetDiscoveryStepsFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Owner => "Fire and Motion Team";

    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);

    public override string Slug => "fail-target-discovery-steps";
}

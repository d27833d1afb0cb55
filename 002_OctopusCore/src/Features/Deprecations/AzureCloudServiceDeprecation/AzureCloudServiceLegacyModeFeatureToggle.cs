using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Deprecations.AzureCloudServiceDeprecation;

/// <summary>
/// Older instances of Octopus will still be using the legacy mode endpoint. Once major versions
/// have changed we can retire this.
/// </summary>
public class AzureCloudServiceLegacyModeFeatureToggle : InstanceFeatureToggle
{
    /// <summary>
    /// Instance switch checked before the stored setting in AzureCloudServiceLegacyMode, so turning
    /// it on overrides the configuration.
    /// </summary>
    public AzureCloudServiceLegacyModeFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
    {
    }

    public override string Owner => "Modern Deployments Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ3(2024);
}

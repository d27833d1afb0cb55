using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Deprecations.DeploymentCountByWeekEndpointDeprecation;

/// <summary>
/// Older instances of Octopus will still be using the legacy mode endpoint. Once major versions
/// have changed we can retire this.
/// </summary>
public class DeploymentCountByWeekEndpointLegacyModeLegacyModeFeatureToggle : InstanceFeatureToggle
{
    /// <summary>
    /// No DefaultValue override, so legacy mode depends on explicit enabling here or on the stored
    /// setting.
    /// </summary>
    public DeploymentCountByWeekEndpointLegacyModeLegacyModeFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
    {
    }

    public override string Owner => "Productive Engineering Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2025);

    public override string? FollowUp => "Hard deletion due in Q1 2025.";
}

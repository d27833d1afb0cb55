/*
 * Holds six required DeprecatedFeatureState settings, one per legacy mode, which together make up
 * the deprecation configuration.
 */
using Octopus.Core.Model.Deprecations;
using static Octopus.Core.Model.Deprecations.DeprecationsConfiguration;

namespace Octopus.Core.Resources;

public class DeprecationsConfigurationResource
{
    /// <summary>
    /// Because every property is required, an object initializer that leaves out any of the six
    /// will not compile.
    /// </summary>
    public required DeprecatedFeatureState DeploymentCountByWeekEndpointLegacyMode { get; set; }

    public required DeprecatedFeatureState UserOnboardingLegacyMode { get; set; }

    public required DeprecatedFeatureState CreateBranchLegacyMode { get; set; }

    public required DeprecatedFeatureState AzureCloudServiceLegacyMode { get; set; }

    public required DeprecatedFeatureState GetAllRunbooksByProjectV1EndpointLegacyMode { get; set; }

    public required DeprecatedFeatureState ScriptCSLegacyMode { get; set; }
}

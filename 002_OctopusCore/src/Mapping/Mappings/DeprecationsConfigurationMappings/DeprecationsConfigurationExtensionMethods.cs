/*
 * Converts the stored deprecation settings into their API resource.
 */
using Octopus.Core.Model.Deprecations;
using Octopus.Core.Resources;

namespace Octopus.Core.Mapping.Mappings.DeprecationsConfigurationMappings;

public static class DeprecationsConfigurationExtensionMethods
{
    /// <summary>
    /// Each legacy-mode flag is copied one to one. A flag that is not listed here keeps the
    /// resource's default value.
    /// </summary>
    public static DeprecationsConfigurationResource ToDeprecationsConfigurationResource(this DeprecationsConfiguration source)
    {
        return new DeprecationsConfigurationResource
        {
            DeploymentCountByWeekEndpointLegacyMode = source.DeploymentCountByWeekEndpointLegacyMode,
            UserOnboardingLegacyMode = source.UserOnboardingLegacyMode,
            CreateBranchLegacyMode = source.CreateBranchLegacyMode,
            AzureCloudServiceLegacyMode = source.AzureCloudServiceLegacyMode,
            GetAllRunbooksByProjectV1EndpointLegacyMode = source.GetAllRunbooksByProjectV1EndpointLegacyMode,
            ScriptCSLegacyMode = source.ScriptCSLegacyMode
        };
    }
}

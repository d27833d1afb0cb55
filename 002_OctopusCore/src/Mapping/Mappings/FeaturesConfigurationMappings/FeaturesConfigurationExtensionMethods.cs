/*
 * Converts a stored features configuration into the resource the API returns. It copies each
 * feature toggle, the help sidebar link and its label, and the default PowerShell edition as text.
 * It then adds the last-modified details from the document metadata and a self link to the
 * system-level features configuration route.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model.Features;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Mapping.Mappings.FeaturesConfigurationMappings
{
    public static class FeaturesConfigurationExtensionMethods
    {
        /// <summary>
        /// The resource Id is the source Id. DefaultPowerShellEdition becomes null, not a string,
        /// when the source has no edition, because ToString is called through the null-conditional
        /// operator.
        /// </summary>
        public static FeaturesConfigurationResource ToFeaturesConfigurationResource(
            this FeaturesConfiguration source)
        {
            // The metadata is fetched before the resource is built and supplies only the
            // last-modified user and time.
            var metadata = source.GetMetadata();
            return new FeaturesConfigurationResource
            {
                Id = source.Id,
                HelpSidebarSupportLink = source.HelpSidebarSupportLink,
                HelpSidebarSupportLinkLabel = source.HelpSidebarSupportLinkLabel,
                DefaultPowerShellEdition = source.DefaultPowerShellEdition?.ToString(),
                IsBuiltInWorkerEnabled = source.IsBuiltInWorkerEnabled,
                IsCommunityActionTemplatesEnabled = source.IsCommunityActionTemplatesEnabled,
                IsHelpSidebarEnabled = source.IsHelpSidebarEnabled,
                IsAutomaticStepUpdatesEnabled = source.IsAutomaticStepUpdatesEnabled,
                IsKubernetesCloudTargetDiscoveryEnabled = source.IsKubernetesCloudTargetDiscoveryEnabled,
                IsCompositeDockerHubRegistryFeedEnabled = source.IsCompositeDockerHubRegistryFeedEnabled,
                IsExperimentalUIFeatureEnabled = source.IsExperimentalUIFeatureEnabled,
                IsProjectsPageOptimizationEnabled = source.IsProjectsPageOptimizationEnabled,
                IsConfigureFeedsWithLocalOrSmbPathsEnabled = source.IsConfigureFeedsWithLocalOrSmbPathsEnabled,
                IsProjectsPageOnboardingEnabled = source.IsProjectsPageOnboardingEnabled,
                LastModifiedBy = metadata.LastModifiedBy,
                LastModifiedOn = metadata.LastModifiedOn,
                Links = LinkCollection.Self(UrlTemplate.Resolve(Route.Api.ForSystem().FeaturesConfiguration.Template, new { }))
            };
        }
    }
}

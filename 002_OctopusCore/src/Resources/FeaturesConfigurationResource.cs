using System;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources
{
    /// <summary>
    /// The server's feature switches as the API shows them (built-in worker, community step
    /// templates, help sidebar and its support link, automatic step updates and the like), the
    /// default PowerShell edition, and who changed them last.
    /// </summary>
    public class FeaturesConfigurationResource : Resource
    {
        public bool IsBuiltInWorkerEnabled { get; set; }
        public bool IsCommunityActionTemplatesEnabled { get; set; }
        public bool IsHelpSidebarEnabled { get; set; }
        public string? HelpSidebarSupportLink { get; set; }
        public string? HelpSidebarSupportLinkLabel { get; set; }
        public string? DefaultPowerShellEdition { get; set; }
        public bool IsAutomaticStepUpdatesEnabled { get; set; }
        public bool IsKubernetesCloudTargetDiscoveryEnabled { get; set; }
        public bool IsCompositeDockerHubRegistryFeedEnabled { get; set; }
        public bool IsExperimentalUIFeatureEnabled { get; set; }
        public bool IsProjectsPageOptimizationEnabled { get; set; }
        public bool IsConfigureFeedsWithLocalOrSmbPathsEnabled { get; set; }
        public bool IsProjectsPageOnboardingEnabled { get; set; }
        public string? LastModifiedBy { get; set; }
        public DateTimeOffset? LastModifiedOn { get; set; }
    }
}

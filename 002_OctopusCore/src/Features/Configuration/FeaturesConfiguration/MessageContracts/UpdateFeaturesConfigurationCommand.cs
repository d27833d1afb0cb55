/*
 * Describes a partial change to the features configuration: every field is optional and nullable,
 * so a caller sends only what it wants changed, though the handler merges the strings differently
 * from the flags.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Configuration.FeaturesConfiguration.MessageContracts
{
    [MessageContract]
    public class UpdateFeaturesConfigurationCommand : ICommand<UpdateFeaturesConfigurationCommand, UpdateFeaturesConfigurationResponse>,
                                                      ISystemScoped
    {
        [Optional]
        public string Id { get; set; }
        /// <summary>
        /// A null flag keeps the stored value in UpdateFeaturesConfigurationCommandHandler, while
        /// true or false replaces it; the other flags follow the same rule.
        /// </summary>
        [Optional]
        public bool? IsBuiltInWorkerEnabled { get; set; }
        [Optional]
        public bool? IsCommunityActionTemplatesEnabled { get; set; }
        [Optional]
        public bool? IsHelpSidebarEnabled { get; set; }
        /// <summary>
        /// Unlike the flags, null here is written through and clears the stored link; a value is
        /// trimmed first.
        /// </summary>
        [Optional]
        public string? HelpSidebarSupportLink { get; set; }
        [Optional]
        public string? HelpSidebarSupportLinkLabel { get; set; }
        [Optional]
        public bool? IsAutomaticStepUpdatesEnabled { get; set; }
        [Optional]
        public bool? IsKubernetesCloudTargetDiscoveryEnabled { get; set; }
        [Optional]
        public bool? IsCompositeDockerHubRegistryFeedEnabled { get; set; }
        [Optional]
        public bool? IsConfigureFeedsWithLocalOrSmbPathsEnabled { get; set; }
        [Optional]
        public bool? IsExperimentalUIFeatureEnabled { get; set; }
        [Optional]
        public bool? IsNavigationVisualUpliftEnabled { get; set; }
        [Optional]
        public bool? IsProjectsPageOptimizationEnabled { get; set; }
        [Optional]
        public bool? IsProjectsPageOnboardingEnabled { get; set; }
        /// <summary>
        /// Parsed into a PowerShellEdition by the handler; null clears the stored default.
        /// </summary>
        [Optional]
        public string? DefaultPowerShellEdition { get; set; }
    }
}

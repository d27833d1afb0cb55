/*
 * Applies an update to the single features configuration document: it loads the document, merges
 * the command into it, validates the result, writes it back and returns the saved state as a
 * resource. Flags use keep-if-null merging, while the two help-sidebar strings and the default
 * PowerShell edition are overwritten even when the command leaves them null. Reading, changing,
 * validating and writing happen in that order within one call, and the same SingletonId serves
 * GetFeaturesConfigurationRequestHandler.
 */
using System;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Configuration.FeaturesConfiguration.MessageContracts;
using Octopus.Core.Mapping.Mappings;
using Octopus.Core.Mapping.Mappings.FeaturesConfigurationMappings;
using Octopus.Core.Model;
using Octopus.Core.Model.Features;
using Octopus.Core.Persistence;
using Octopus.Core.Validation;
using CalvaDor.Extensibility.Mediator;
using Serilog;

namespace Octopus.Core.Features.Configuration.FeaturesConfiguration
{
    public class UpdateFeaturesConfigurationCommandHandler : IHandleCommand<UpdateFeaturesConfigurationCommand, UpdateFeaturesConfigurationResponse>
    {
        readonly IDocumentStore<Model.Features.FeaturesConfiguration, string> featuresConfigurationStore;
        readonly IDocumentValidator<Model.Features.FeaturesConfiguration> featuresConfigurationValidator;

        public UpdateFeaturesConfigurationCommandHandler(
            IDocumentStore<Model.Features.FeaturesConfiguration, string> featuresConfigurationStore,
            IDocumentValidator<Model.Features.FeaturesConfiguration> featuresConfigurationValidator)
        {
            this.featuresConfigurationStore = featuresConfigurationStore;
            this.featuresConfigurationValidator = featuresConfigurationValidator;
        }

        public async Task<UpdateFeaturesConfigurationResponse> Handle(UpdateFeaturesConfigurationCommand command, CancellationToken cancellationToken)
        {
            var featuresConfiguration = await featuresConfigurationStore.GetAsync(Model.Features.FeaturesConfiguration.SingletonId, cancellationToken);
            
            // Trimming keeps stray spaces out of the stored value: "  Help  " becomes "Help", a
            // whitespace-only string becomes empty rather than null, and null stays null.
            featuresConfiguration.HelpSidebarSupportLink = command.HelpSidebarSupportLink?.Trim();
            featuresConfiguration.HelpSidebarSupportLinkLabel = command.HelpSidebarSupportLinkLabel?.Trim();
            // A non-null string is parsed with no format provider; a null string clears the
            // default instead of keeping the old one.
            featuresConfiguration.DefaultPowerShellEdition = command.DefaultPowerShellEdition != null ? PowerShellEdition.Parse(command.DefaultPowerShellEdition, null) : null;
            // Null-coalescing merge: with IsBuiltInWorkerEnabled null a stored true stays true,
            // while an explicit false overwrites it; each following flag repeats this.
            featuresConfiguration.IsBuiltInWorkerEnabled = command.IsBuiltInWorkerEnabled ?? featuresConfiguration.IsBuiltInWorkerEnabled;
            featuresConfiguration.IsCommunityActionTemplatesEnabled = command.IsCommunityActionTemplatesEnabled ?? featuresConfiguration.IsCommunityActionTemplatesEnabled;
            featuresConfiguration.IsHelpSidebarEnabled = command.IsHelpSidebarEnabled ?? featuresConfiguration.IsHelpSidebarEnabled;
            featuresConfiguration.IsAutomaticStepUpdatesEnabled = command.IsAutomaticStepUpdatesEnabled ?? featuresConfiguration.IsAutomaticStepUpdatesEnabled;
            featuresConfiguration.IsKubernetesCloudTargetDiscoveryEnabled = command.IsKubernetesCloudTargetDiscoveryEnabled ?? featuresConfiguration.IsKubernetesCloudTargetDiscoveryEnabled;
            featuresConfiguration.IsCompositeDockerHubRegistryFeedEnabled = command.IsCompositeDockerHubRegistryFeedEnabled ?? featuresConfiguration.IsCompositeDockerHubRegistryFeedEnabled;
            featuresConfiguration.IsProjectsPageOptimizationEnabled = command.IsProjectsPageOptimizationEnabled ?? featuresConfiguration.IsProjectsPageOptimizationEnabled;
            featuresConfiguration.IsConfigureFeedsWithLocalOrSmbPathsEnabled = command.IsConfigureFeedsWithLocalOrSmbPathsEnabled ?? featuresConfiguration.IsConfigureFeedsWithLocalOrSmbPathsEnabled;
            featuresConfiguration.IsProjectsPageOnboardingEnabled = command.IsProjectsPageOnboardingEnabled ?? featuresConfiguration.IsProjectsPageOnboardingEnabled;

            // Runs on the fully merged document and before Update, so the check sees exactly the
            // state that would be written.
            await featuresConfiguration.Validate(featuresConfigurationValidator, cancellationToken);

            await featuresConfigurationStore.Update(featuresConfiguration, cancellationToken);

            // The response maps the in-memory document just written rather than reading it back
            // from the store.
            return new(featuresConfiguration.ToFeaturesConfigurationResource());
        }
    }
}

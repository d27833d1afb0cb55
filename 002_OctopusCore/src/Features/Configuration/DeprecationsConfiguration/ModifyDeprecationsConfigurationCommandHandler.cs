/*
 * Applies a partial update to the singleton deprecations configuration while the feature toggle is
 * on. The handler loads the stored document and replaces each legacy-mode setting that the command
 * supplies, leaving the others untouched. It then saves the document and returns the updated state
 * as a resource. A clock stamps the time each mode is switched on.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Configuration.DeprecationsConfiguration.MessageContracts;
using Octopus.Core.Features.Deprecations;
using Octopus.Core.Mapping.Mappings.DeprecationsConfigurationMappings;
using Octopus.Core.Model.Deprecations;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using Octopus.Time;

namespace Octopus.Core.Features.Configuration.DeprecationsConfiguration;

public class ModifyDeprecationsConfigurationCommandHandler : IHandleCommand<ModifyDeprecationsConfigurationCommand, ModifyDeprecationsConfigurationResponse>
{
    private readonly IDocumentStore<Model.Deprecations.DeprecationsConfiguration, string> store;
    private readonly IClock clock;
    private readonly DeprecationsConfigurationFeatureToggle featureToggle;

    public ModifyDeprecationsConfigurationCommandHandler(
        IDocumentStore<Model.Deprecations.DeprecationsConfiguration, string> store,
        IClock clock,
        DeprecationsConfigurationFeatureToggle featureToggle)
    {
        this.store = store;
        this.clock = clock;
        this.featureToggle = featureToggle;
    }

    public async Task<ModifyDeprecationsConfigurationResponse> Handle(ModifyDeprecationsConfigurationCommand command, CancellationToken cancellationToken)
    {
        // The toggle is checked first, so a disabled feature neither reads nor writes the store.
        if (!featureToggle.IsEnabled)
        {
            throw new InvalidOperationException("Deprecations configuration feature is not enabled.");
        }

        var existingConfig = await store.GetAsync(Model.Deprecations.DeprecationsConfiguration.SingletonId, cancellationToken);

        // Each field goes through GetFeatureState on its own, so a command that sets only one flag
        // changes only that field.
        existingConfig.DeploymentCountByWeekEndpointLegacyMode = GetFeatureState(command.DeploymentCountByWeekEndpointLegacyMode, existingConfig.DeploymentCountByWeekEndpointLegacyMode);
        existingConfig.UserOnboardingLegacyMode = GetFeatureState(command.UserOnboardingLegacyMode, existingConfig.UserOnboardingLegacyMode);
        existingConfig.CreateBranchLegacyMode = GetFeatureState(command.CreateBranchLegacyMode, existingConfig.CreateBranchLegacyMode);
        existingConfig.AzureCloudServiceLegacyMode = GetFeatureState(command.AzureCloudServiceLegacyMode, existingConfig.AzureCloudServiceLegacyMode);
        existingConfig.GetAllRunbooksByProjectV1EndpointLegacyMode = GetFeatureState(command.GetAllRunbooksByProjectV1EndpointLegacyMode, existingConfig.GetAllRunbooksByProjectV1EndpointLegacyMode);
        existingConfig.ScriptCSLegacyMode = GetFeatureState(command.ScriptCSLegacyMode, existingConfig.ScriptCSLegacyMode);

        // The document is changed in place and written back with Update; the response is mapped
        // from that same object.
        await store.Update(existingConfig, cancellationToken);

        return new ModifyDeprecationsConfigurationResponse(existingConfig.ToDeprecationsConfigurationResource());
    }

    /// <summary>
    /// A null value keeps the existing state object as it is. A value builds a new state: true
    /// records the clock's current UTC time as LastEnabledAt, and false sets it to null. For
    /// example, sending true for a mode that is already enabled still replaces its LastEnabledAt
    /// with the current time.
    /// </summary>
    private Model.Deprecations.DeprecationsConfiguration.DeprecatedFeatureState GetFeatureState(bool? commandValue, Model.Deprecations.DeprecationsConfiguration.DeprecatedFeatureState existingState)
    {
        if (!commandValue.HasValue)
        {
            return existingState;
        }

        var newState = new Model.Deprecations.DeprecationsConfiguration.DeprecatedFeatureState
        {
            Enabled = commandValue.Value,
            LastEnabledAt = commandValue.Value ? clock.GetUtcTime() : null
        };

        return newState;
    }
}

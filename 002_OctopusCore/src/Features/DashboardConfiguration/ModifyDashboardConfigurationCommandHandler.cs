/*
 * Saves the current user's dashboard configuration for a space from a modify command, creating it
 * if none exists, then records a Modified event and returns the saved configuration as a resource.
 * Handle runs three steps in order. UpdateDashboardConfiguration loads by user and space through
 * LoadDashboardConfiguration, then either overwrites the loaded document in place and updates it,
 * or builds a new document under a freshly allocated id and adds it. The event is stored only
 * after that write completes, and the resource is made from the same object. Tag names in the
 * command are converted to tag ids by the canonical tag name mapper.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.DashboardConfiguration.MessageContracts;
using Octopus.Core.Mapping.Mappings.DashboardConfigurationMappings;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.Events;
using Octopus.Core.Persistence;
using Octopus.Core.Security;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Core.Features.Tags;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.DashboardConfiguration;

public class ModifyDashboardConfigurationCommandHandler(
    IDocumentStore<Model.Dashboards.DashboardConfiguration, string> dashboardConfigurationDocumentStore,
    IEventStore eventStore,
    LoadDashboardConfiguration loadDashboardConfiguration,
    IOctopusPrincipalProvider octopusPrincipalProvider,
    ICreateDashboardConfigurationResourceFromDashboardConfiguration resourceCreator,
    ICanonicalTagNameMapper canonicalTagNameMapper)
    : IHandleCommand<ModifyDashboardConfigurationCommand, ModifyDashboardConfigurationResponse>
{
    public async Task<ModifyDashboardConfigurationResponse> Handle(ModifyDashboardConfigurationCommand command, CancellationToken cancellationToken)
    {
        // If the write throws, the event below is never stored.
        var updatedConfiguration = await UpdateDashboardConfiguration(command, cancellationToken);

        await StoreDashboardConfigurationModifiedEvent(command.SpaceId, updatedConfiguration, cancellationToken);

        return new ModifyDashboardConfigurationResponse(resourceCreator.Create(updatedConfiguration));
    }

    async Task<Model.Dashboards.DashboardConfiguration> UpdateDashboardConfiguration(ModifyDashboardConfigurationCommand command, CancellationToken cancellationToken)
    {
        // A null result means this user has no stored configuration in the space, which leads to
        // an Add instead of an Update.
        var previousConfiguration = await loadDashboardConfiguration.LoadOrNull(command.SpaceId, cancellationToken);

        if (previousConfiguration != null)
        {
            //Map the command to the document and update it.
            MapCommandToExistingDashboardConfiguration(command, previousConfiguration);
            await dashboardConfigurationDocumentStore.Update(previousConfiguration, cancellationToken);
            return previousConfiguration;
        }
        else
        {
            //Map the command to a new document and add it.
            var configuration = await MapCommandToNewDashboardConfiguration(command, cancellationToken);
            await dashboardConfigurationDocumentStore.Add(configuration, cancellationToken);
            return configuration;
        }
    }

    /// <summary>
    /// The event names the acting user by username and id and is attached to the configuration
    /// document itself.
    /// </summary>
    async Task StoreDashboardConfigurationModifiedEvent(SpaceId spaceId, Model.Dashboards.DashboardConfiguration configuration, CancellationToken cancellationToken)
    {
        var dashboardConfigurationModifiedEvent = Event.Build(EventCategory.Modified, spaceId)
            .AppendReference(octopusPrincipalProvider.Username, octopusPrincipalProvider.UserId).Append($"'s dashboard preferences were modified")
            .ForModel(configuration);

        await eventStore.StoreAsync<Model.Dashboards.DashboardConfiguration, string>(dashboardConfigurationModifiedEvent, cancellationToken);
    }

    async Task<Model.Dashboards.DashboardConfiguration> MapCommandToNewDashboardConfiguration(ModifyDashboardConfigurationCommand command, CancellationToken cancellationToken)
    {
        // The store allocates a new id here, unlike the in-memory default from
        // LoadDashboardConfiguration.GetDefault, which reuses the space id.
        var newReferenceId = await dashboardConfigurationDocumentStore.AllocateId(cancellationToken);

        var dashboardConfiguration = new Model.Dashboards.DashboardConfiguration(command.SpaceId, newReferenceId.ToDashboardConfigurationId(), octopusPrincipalProvider.UserId.Value);

        dashboardConfiguration.ChangeProjectLimit(command.ProjectLimit);
        dashboardConfiguration.IncludedProjectGroupIds.ReplaceAll(command.IncludedProjectGroupIds);
        dashboardConfiguration.IncludedProjectIds.ReplaceAll(command.IncludedProjectIds);
        dashboardConfiguration.IncludedEnvironmentIds.ReplaceAll(command.IncludedEnvironmentIds);
        dashboardConfiguration.IncludedTenantIds.ReplaceAll(command.IncludedTenantIds);

        // For a new configuration, tag collections that are null or empty are skipped. This leaves
        // the new document's tag collections as its constructor made them.
        if (command.IncludedTenantTags != null && command.IncludedTenantTags.Any())
        {
            // Each canonical tag name is mapped to its tag id one by one before the collection is
            // replaced.
            dashboardConfiguration.IncludedTenantTags.ReplaceAll(command.IncludedTenantTags.Select(canonicalTagNameMapper.GetTagIdFromCanonicalTagName));
        }

        if (command.IncludedProjectTags != null && command.IncludedProjectTags.Any())
        {
            dashboardConfiguration.IncludedProjectTags.ReplaceAll(command.IncludedProjectTags.Select(canonicalTagNameMapper.GetTagIdFromCanonicalTagName));
        }

        if (command.IncludedEnvironmentTags != null && command.IncludedEnvironmentTags.Any())
        {
            dashboardConfiguration.IncludedEnvironmentTags.ReplaceAll(command.IncludedEnvironmentTags.Select(canonicalTagNameMapper.GetTagIdFromCanonicalTagName));
        }

        return dashboardConfiguration;
    }

    /// <summary>
    /// Every id collection and the project limit are overwritten from the command. Tag collections
    /// work differently: null keeps the stored tags, while any non-null collection, even an empty
    /// one, replaces them. For example, stored tenant tags {A} become empty when IncludedTenantTags
    /// is an empty collection, but stay {A} when it is null.
    /// </summary>
    void MapCommandToExistingDashboardConfiguration(ModifyDashboardConfigurationCommand command, Model.Dashboards.DashboardConfiguration target)
    {
        target.ChangeProjectLimit(command.ProjectLimit);
        target.IncludedProjectGroupIds.ReplaceAll(command.IncludedProjectGroupIds);
        target.IncludedProjectIds.ReplaceAll(command.IncludedProjectIds);
        target.IncludedEnvironmentIds.ReplaceAll(command.IncludedEnvironmentIds);
        target.IncludedTenantIds.ReplaceAll(command.IncludedTenantIds);

        if (command.IncludedTenantTags != null)
        {
            target.IncludedTenantTags.ReplaceAll(command.IncludedTenantTags.Select(canonicalTagNameMapper.GetTagIdFromCanonicalTagName));
        }

        if (command.IncludedProjectTags != null)
        {
            target.IncludedProjectTags.ReplaceAll(command.IncludedProjectTags.Select(canonicalTagNameMapper.GetTagIdFromCanonicalTagName));
        }

        if (command.IncludedEnvironmentTags != null)
        {
            target.IncludedEnvironmentTags.ReplaceAll(command.IncludedEnvironmentTags.Select(canonicalTagNameMapper.GetTagIdFromCanonicalTagName));
        }
    }
}

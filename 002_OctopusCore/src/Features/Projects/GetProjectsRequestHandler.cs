/*
 * Returns project resources for a list of requested identifiers. Projects are read through the
 * full-table cache, and each is turned into a resource. Afterwards, only the resources of
 * database-stored projects get deployment settings filled in, taken from the settings store and
 * matched by project identifier. Version-controlled projects skip that step.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects.Mapping;
using Octopus.Core.Mapping.Mappings.DeploymentSettingsMappings;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects;
using DeploymentSettings = Octopus.Core.Model.Projects.DeploymentSettings;

public class GetProjectsRequestHandler(
    IReadOnlyDocumentStore<Project, string> projectsDocumentStore,
    IReadOnlyDocumentStore<DeploymentSettings, DeploymentSettingsIdentifier> deploymentSettingsDocumentStore,
    ICreateProjectResourceFromProject resourceCreator,
    ICreateDeploymentSettingsResourceFromDeploymentSettings deploymentSettingsResourceCreator)
    : IHandleRequest<GetProjectsRequest, GetProjectsResponse>
{
	public async Task<GetProjectsResponse> Handle(
        GetProjectsRequest request,
        CancellationToken cancellationToken)
    {
        var ids = request.Ids.Select(i => i.Value).ToArray();
        // Identifiers that match no project are dropped without error, so the response can hold
        // fewer resources than were requested, and a repeated identifier still yields its project
        // only once.
        var projects = await projectsDocumentStore.WithFullTableCache().Query()
            .Where(p => ids.Contains(p.Id))
            .ToArrayAsync(cancellationToken);
        var resources = new ProjectResource[projects.Length];
        // Each resource is awaited before the next one is started, so the creator calls never
        // overlap.
        for (var i = 0; i < projects.Length; i++)
            resources[i] = await resourceCreator.Create(projects[i], cancellationToken);

        await PolyfillDeploymentSettings(resources, cancellationToken);

        return new GetProjectsResponse(resources);
    }

    /// <summary>
    /// Polyfill existing deployment settings when using the old /api/Spaces-{id}/Project route.
    /// </summary>
    async Task PolyfillDeploymentSettings(IEnumerable<ProjectResource> projectResources, CancellationToken cancellationToken)
    {
        // Deployment settings are only polyfilled for projects that are not version controlled
        var databaseProjects = projectResources
            .Where(p => !p.IsVersionControlled)
            .ToList();

        var databaseProjectIds = databaseProjects.Select(p => p.Id.ToProjectId()).ToHashSet();

        // Reads settings only for the database projects, keyed by project identifier so the loop
        // below can find each project's settings.
        var databaseProjectsDeploymentSettings = await deploymentSettingsDocumentStore
            .WithFullTableCache()
            .Query()
            .Where(d => databaseProjectIds.Contains(d.ProjectId))
            .ToDictionaryAsync(d => d.ProjectId, cancellationToken);

        foreach (var databaseProject in databaseProjects)
        {
            // This lookup has no fallback, so every database project is expected to have a
            // deployment settings document in the store.
            var deploymentSettings = databaseProjectsDeploymentSettings[databaseProject.Id.ToProjectId()];
            var deploymentSettingsResource = await deploymentSettingsResourceCreator.Create(deploymentSettings, cancellationToken);
            // The return value is not used. The settings reach the response only through the
            // resource objects that this list shares with the array built in Handle.
            databaseProject.PolyfillDeploymentSettings(deploymentSettingsResource);
        }
    }
}

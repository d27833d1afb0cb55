/*
 * Returns full project resources, either for all projects or for a requested set of ids. Projects
 * come from the full-table cache; for projects not stored in Git, their deployment settings are
 * fetched in one batch, mapped to resources and copied onto each project resource. Before mapping,
 * all non-frozen deployment processes are queried so the store has already seen them when each
 * project resource is created.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Features.Projects.Mapping;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Core.Extensions;
using Octopus.Core.Mapping.Mappings.DeploymentSettingsMappings;

namespace Octopus.Core.Features.Projects;
using DeploymentSettings = Octopus.Core.Model.Projects.DeploymentSettings;

public class GetAllProjectsRequestHandler : IHandleRequest<GetAllProjectsRequest, GetAllProjectsResponse>
{
    readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
    readonly IReadOnlyDocumentStore<DeploymentSettings, DeploymentSettingsIdentifier> deploymentSettingsDocumentStore;
    readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessesDocumentStore;
    readonly ICreateProjectResourceFromProject projectResourceCreator;
    readonly ICreateDeploymentSettingsResourceFromDeploymentSettings deploymentSettingsResourceCreator;
        

    public GetAllProjectsRequestHandler(
        IReadOnlyDocumentStore<Project, string> projectDocumentStore,
        IReadOnlyDocumentStore<DeploymentSettings, DeploymentSettingsIdentifier> deploymentSettingsDocumentStore,
        IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessesDocumentStore,
        ICreateProjectResourceFromProject projectResourceCreator,
        ICreateDeploymentSettingsResourceFromDeploymentSettings deploymentSettingsResourceCreator)
    {
        this.projectDocumentStore = projectDocumentStore;
        this.deploymentSettingsDocumentStore = deploymentSettingsDocumentStore;
        this.deploymentProcessesDocumentStore = deploymentProcessesDocumentStore;
        this.projectResourceCreator = projectResourceCreator;
        this.deploymentSettingsResourceCreator = deploymentSettingsResourceCreator;
    }

    public async Task<GetAllProjectsResponse> Handle(
        GetAllProjectsRequest request,
        CancellationToken cancellationToken)
    {
        // Duplicate ids collapse into one set: Ids [A, A, B] becomes {A, B}; an empty set means
        // all projects.
        var ids = request.Ids.Select(id => id.Value).Distinct().ToHashSet();

        // Both branches load the whole cached table and filter in memory; requested ids with no
        // matching project are dropped without an error.
        var projects = (ids.None()
                ? await projectDocumentStore.WithFullTableCache().Query().ToListAsync(cancellationToken)
                : (await projectDocumentStore.WithFullTableCache().Query().ToListAsync(cancellationToken))
                .Where(p => ids.Contains(p.Id)))
            .ToArray();

        // Git-stored projects are skipped because only database-stored projects have settings in
        // this store; each id is derived from its project id.
        var databaseProjectSettingsId = projects
            .Where(p => p.PersistenceSettings is not GitPersistenceSettings)
            .Select(p => DeploymentSettingsDatabaseId.DeriveFromProjectId(p.Id.ToProjectId())).ToList();
        // Keyed by settings id so the loop can find each project's settings by deriving the same
        // id again.
        var databaseProjectsDeploymentSettings = (await deploymentSettingsDocumentStore
            .TryGetManyAsync(databaseProjectSettingsId, cancellationToken))
            .ToDictionary(settings => settings.Id);
            
        // The list is thrown away; the query runs only for its effect on the store, before any
        // project resource is created.
        await PreLoadAllDeploymentProcessesIntoChangeTracker(cancellationToken);

        // Results fill a fixed array in the same order as the projects array.
        var result = new ProjectResource[projects.Length];
        var idx = 0;
        foreach (var project in projects)
        {
            var resource = await projectResourceCreator.Create(project, cancellationToken);
            
            if (project.PersistenceSettings is not GitPersistenceSettings)
            {
                // If the batch fetch did not return settings for a non-Git project, this indexer
                // throws KeyNotFoundException.
                var deploymentSettings = databaseProjectsDeploymentSettings[DeploymentSettingsDatabaseId.DeriveFromProjectId(project.Id.ToProjectId())];
                var deploymentSettingsResource = await deploymentSettingsResourceCreator.Create(deploymentSettings, cancellationToken);
                // Overwrites the deployment fields on the resource with the stored settings.
                resource.PolyfillDeploymentSettings(deploymentSettingsResource);
            }
            
            result[idx++] = resource;
        }

        return new GetAllProjectsResponse(result);
    }

    async Task PreLoadAllDeploymentProcessesIntoChangeTracker(CancellationToken cancellationToken)
    {
        await deploymentProcessesDocumentStore.AsUserWithAllPermissions().Query().Where(d => !d.IsFrozen)
            .ToListAsync(cancellationToken);
    }
}

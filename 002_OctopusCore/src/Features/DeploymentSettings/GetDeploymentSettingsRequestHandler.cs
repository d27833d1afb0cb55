/*
 * Serves reads of a project's deployment settings, with one entry for projects stored in the
 * database and one for projects stored in Git. Both entries load the project, reject it if its
 * storage mode does not match the route, and wrap it in a project reference. HandleInternal then
 * loads the settings document by that reference's settings id and maps it to a resource. The Git
 * entry also resolves the requested ref, so the settings are read as they stand at that ref.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Git;
using Octopus.Core.Mapping.Mappings.DeploymentSettingsMappings;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentSettings;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.DeploymentSettings;

public class GetDeploymentSettingsRequestHandler : IHandleRequest<GetDeploymentSettingsInDatabaseRequest, GetDeploymentSettingsInDatabaseResponse>,
    IHandleRequest<GetDeploymentSettingsInGitRequest, GetDeploymentSettingsInGitResponse>
{
    private readonly ICreateDeploymentSettingsResourceFromDeploymentSettings resourceCreator;
    private readonly IGitRefResolver gitRefResolver;
    private readonly IReadOnlyDocumentStore<Model.Projects.Project, string> projectStore;
    private readonly IReadOnlyDocumentStore<Model.Projects.DeploymentSettings, DeploymentSettingsIdentifier> deploymentSettingsDocumentStore;

    public GetDeploymentSettingsRequestHandler(ICreateDeploymentSettingsResourceFromDeploymentSettings resourceCreator, IGitRefResolver gitRefResolver,
        IReadOnlyDocumentStore<Model.Projects.Project, string> projectStore, IReadOnlyDocumentStore<Model.Projects.DeploymentSettings, DeploymentSettingsIdentifier> deploymentSettingsDocumentStore)
    {
        this.resourceCreator = resourceCreator;
        this.gitRefResolver = gitRefResolver;
        this.projectStore = projectStore;
        this.deploymentSettingsDocumentStore = deploymentSettingsDocumentStore;
    }

    public async Task<GetDeploymentSettingsInDatabaseResponse> Handle(GetDeploymentSettingsInDatabaseRequest request, CancellationToken cancellationToken)
    {
        var project = await projectStore.GetAsync(request.ProjectId.Value, cancellationToken);
        // A Git-stored project requested through the database route fails here, before any
        // settings are read.
        project.ThrowNonVersionControlledRouteErrorIfInGit();
        return new GetDeploymentSettingsInDatabaseResponse(
            await HandleInternal(new DatabaseProjectReference(project), cancellationToken));
    }

    public async Task<GetDeploymentSettingsInGitResponse> Handle(GetDeploymentSettingsInGitRequest request, CancellationToken cancellationToken)
    {
        var project = await projectStore.GetAsync(request.ProjectId.Value, cancellationToken);
        project.ThrowVersionControlledRouteErrorIfInDatabase();
        // The ref is resolved only after the storage-mode check, so a database project sent to the
        // Git route fails with the route error rather than a ref error.
        var gitRef = await gitRefResolver.Resolve(request.ProjectId, request.GitRef, cancellationToken);
        return new GetDeploymentSettingsInGitResponse(
            await HandleInternal(new GitProjectReference(project, gitRef), cancellationToken));
    }

    /// <summary>
    /// Which copy of the settings gets read is decided only by the ProjectReference subtype passed
    /// in.
    /// </summary>
    private async Task<DeploymentSettingsResource> HandleInternal(ProjectReference projectReference, CancellationToken cancellationToken)
    {
        var deploymentSettings = await deploymentSettingsDocumentStore.GetAsync(projectReference.DeploymentSettingsId, cancellationToken);
        return await resourceCreator.Create(deploymentSettings, cancellationToken);
    }
}

/*
 * Answers reads of a project's deployment process through two routes: one for projects stored in
 * the database and one for projects stored in Git. Each Handle loads the project by ProjectId and
 * throws if the project's storage does not match the route. It then wraps the project in a project
 * reference; the Git route first resolves the requested ref for that reference. Both routes share
 * HandleInternal, which loads the process by the reference's DeploymentProcessId and maps it to
 * the resource that either response wraps.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.DeploymentProcesses.Bff.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Mapping.Mappings;
using DeploymentProcessMappings = Octopus.Core.Mapping.Mappings.DeploymentProcessMappings;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.DeploymentProcesses.Bff;

public class GetDeploymentProcessV2BffRequestHandler : IHandleRequest<GetDeploymentProcessV2BffInDatabaseRequest, GetDeploymentProcessV2BffInDatabaseResponse>,
                                                       IHandleRequest<GetDeploymentProcessV2BffInGitRequest, GetDeploymentProcessV2BffInGitResponse>
{
    /// <summary>
    /// Maps a loaded DeploymentProcess model to the resource type that both responses carry.
    /// </summary>
    readonly DeploymentProcessMappings.ICreateDeploymentProcessResourceFromDeploymentProcess resourceCreator;
    readonly IReadOnlyDocumentStore<Project, string> projectStore;
    readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore;
    /// <summary>
    /// Turns the caller's unresolved Git ref into the ref that GitProjectReference is built with.
    /// </summary>
    readonly IGitRefResolver gitRefResolver;

    public GetDeploymentProcessV2BffRequestHandler(DeploymentProcessMappings.ICreateDeploymentProcessResourceFromDeploymentProcess resourceCreator,
                                                   IReadOnlyDocumentStore<Project, string> projectStore,
                                                   IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore,
                                                   IGitRefResolver gitRefResolver)
    {
        this.resourceCreator = resourceCreator;
        this.projectStore = projectStore;
        this.deploymentProcessStore = deploymentProcessStore;
        this.gitRefResolver = gitRefResolver;
    }

    public async Task<GetDeploymentProcessV2BffInDatabaseResponse> Handle(GetDeploymentProcessV2BffInDatabaseRequest request, CancellationToken cancellationToken)
    {
        var project = await projectStore.GetAsync(request.ProjectId.Value, cancellationToken);

        // Rejects Git-backed projects before any process lookup, so this route only reads
        // database-stored processes.
        project.ThrowNonVersionControlledRouteErrorIfInGit();

        return new(await HandleInternal(new DatabaseProjectReference(project), cancellationToken));
    }

    public async Task<GetDeploymentProcessV2BffInGitResponse> Handle(GetDeploymentProcessV2BffInGitRequest request, CancellationToken cancellationToken)
    {
        var project = await projectStore.GetAsync(request.ProjectId.Value, cancellationToken);

        // The storage check runs before resolution, so a database project never reaches the Git
        // ref resolver.
        project.ThrowVersionControlledRouteErrorIfInDatabase();
        var gitRef = await gitRefResolver.Resolve(request.ProjectId, request.GitRef, cancellationToken);

        return new(await HandleInternal(new GitProjectReference(project, gitRef), cancellationToken));
    }

    /// <summary>
    /// The reference decides which DeploymentProcessId is loaded, which lets both routes share one
    /// lookup and one mapping step.
    /// </summary>
    async Task<CalvaDor.MessageContracts.Features.Projects.DeploymentProcessResource> HandleInternal(ProjectReference projectReference, CancellationToken cancellationToken)
    {
        var deploymentProcess = await deploymentProcessStore.GetAsync(projectReference.DeploymentProcessId, cancellationToken);

        return resourceCreator.Create(deploymentProcess);
    }
}

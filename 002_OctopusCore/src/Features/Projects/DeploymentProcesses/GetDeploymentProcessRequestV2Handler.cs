/*
 * Loads a project's deployment process as a V2 resource, either from the database or from a Git
 * ref. Each Handle fetches the project by id and runs a guard that checks the route against where
 * the project keeps its process. It then builds a project reference and passes it to
 * HandleInternal. HandleInternal reads the process through the reference's DeploymentProcessId and
 * maps it with the resource creator. The Git path also resolves the requested ref before building
 * its reference.
 */
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Git;
using Octopus.Core.Mapping.Mappings.DeploymentProcessMappings;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.DeploymentProcesses;

namespace Octopus.Core.Features.Projects.DeploymentProcesses;

public class GetDeploymentProcessRequestV2Handler : IHandleRequest<GetDeploymentProcessInDatabaseRequestV2, GetDeploymentProcessInDatabaseResponseV2>, IHandleRequest<GetDeploymentProcessInGitRequestV2, GetDeploymentProcessInGitResponseV2>
{
    readonly ICreateDeploymentProcessV2ResourceFromDeploymentProcess resourceCreator;
    readonly IReadOnlyDocumentStore<Project, string> projectStore;
    readonly IReadOnlyDocumentStore<Model.Projects.DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore;
    readonly IGitRefResolver gitRefResolver;

    public GetDeploymentProcessRequestV2Handler(ICreateDeploymentProcessV2ResourceFromDeploymentProcess resourceCreator, IReadOnlyDocumentStore<Project, string> projectStore, IReadOnlyDocumentStore<Model.Projects.DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore, IGitRefResolver gitRefResolver)
    {
        this.resourceCreator = resourceCreator;
        this.projectStore = projectStore;
        this.deploymentProcessStore = deploymentProcessStore;
        this.gitRefResolver = gitRefResolver;
    }

    public async Task<GetDeploymentProcessInDatabaseResponseV2> Handle(GetDeploymentProcessInDatabaseRequestV2 request, CancellationToken cancellationToken)
    {
        var project = await projectStore.GetAsync(request.ProjectId.Value, cancellationToken);
        // The guard runs before any process lookup, so a project rejected for this database route
        // never reaches the process store.
        project.ThrowNonVersionControlledRouteErrorIfInGit();

        return new GetDeploymentProcessInDatabaseResponseV2(await HandleInternal(new DatabaseProjectReference(project), cancellationToken));
    }

    public async Task<GetDeploymentProcessInGitResponseV2> Handle(GetDeploymentProcessInGitRequestV2 request, CancellationToken cancellationToken)
    {
        var project = await projectStore.GetAsync(request.ProjectId.Value, cancellationToken);
        // This is the mirror check for the Git route; it runs before the ref is resolved, so a
        // database project never triggers ref resolution.
        project.ThrowVersionControlledRouteErrorIfInDatabase();

        // The request's ref is resolved for this project first, and the resolved value goes into
        // the reference, so the store reads the process at that ref.
        var gitRef = await gitRefResolver.Resolve(request.ProjectId, request.GitRef, cancellationToken);
        return new GetDeploymentProcessInGitResponseV2(await HandleInternal(new GitProjectReference(project, gitRef), cancellationToken));
    }

    /// <summary>
    /// One store serves both routes. Which record is read depends only on the DeploymentProcessId
    /// the concrete ProjectReference supplies, so database and Git requests share this lookup and
    /// mapping.
    /// </summary>
    async Task<DeploymentProcessV2Resource> HandleInternal(ProjectReference projectReference, CancellationToken cancellationToken)
    {
        var deploymentProcess = await deploymentProcessStore.GetAsync(projectReference.DeploymentProcessId, cancellationToken);
        return resourceCreator.Create(deploymentProcess);
    }
}

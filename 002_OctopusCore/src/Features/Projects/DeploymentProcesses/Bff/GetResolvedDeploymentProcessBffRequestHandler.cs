/*
 * Serves a project's deployment process with process template steps expanded, over two routes, one
 * for database projects and one for Git projects. Each route loads the project, applies its own
 * route guard and builds a project reference. The Git route first resolves the requested ref
 * against the project. Both routes then hand the reference to a shared path. That path loads the
 * deployment process by the reference's process id, passes it through the step expander, and maps
 * the result to a resource.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Projects.DeploymentProcesses.Bff.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Mapping.Mappings.DeploymentProcessMappings;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using Octopus.Core.Features.ProcessTemplates;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Projects.DeploymentProcesses.Bff;

public class GetResolvedDeploymentProcessBffRequestHandler : IHandleRequest<
        GetResolvedDeploymentProcessBffInDatabaseRequest,
        GetResolvedDeploymentProcessBffInDatabaseResponse>,
        IHandleRequest<
        GetResolvedDeploymentProcessBffInGitRequest,
        GetResolvedDeploymentProcessBffInGitResponse>
{
    readonly ICreateDeploymentProcessResourceFromDeploymentProcess resourceCreator;
    readonly IReadOnlyDocumentStore<Project, string> projectStore;
    readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore;
    readonly IGitRefResolver gitRefResolver;
    readonly IProcessTemplateStepExpander processTemplateStepExpander;

    public GetResolvedDeploymentProcessBffRequestHandler(
        ICreateDeploymentProcessResourceFromDeploymentProcess resourceCreator,
        IReadOnlyDocumentStore<Project, string> projectStore,
        IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore,
        IGitRefResolver gitRefResolver,
        IProcessTemplateStepExpander processTemplateStepExpander)
    {
        this.resourceCreator = resourceCreator;
        this.projectStore = projectStore;
        this.deploymentProcessStore = deploymentProcessStore;
        this.gitRefResolver = gitRefResolver;
        this.processTemplateStepExpander = processTemplateStepExpander;
    }

    public async Task<GetResolvedDeploymentProcessBffInDatabaseResponse> Handle(
        GetResolvedDeploymentProcessBffInDatabaseRequest request,
        CancellationToken cancellationToken)
    {
        var project = await projectStore.GetAsync(request.ProjectId.Value, cancellationToken);

        // The guard runs before the process store is touched, so a project on the wrong route
        // fails without loading its process.
        project.ThrowNonVersionControlledRouteErrorIfInGit();

        var projectReference = new DatabaseProjectReference(project);

        var response = await HandleInternal(
            projectReference,
            cancellationToken);

        return new GetResolvedDeploymentProcessBffInDatabaseResponse(response);
    }
    public async Task<GetResolvedDeploymentProcessBffInGitResponse> Handle(
        GetResolvedDeploymentProcessBffInGitRequest request,
        CancellationToken cancellationToken)
    {
        var project = await projectStore.GetAsync(request.ProjectId.Value, cancellationToken);
        project.ThrowVersionControlledRouteErrorIfInDatabase();

        // The caller's unresolved ref is resolved against this project's id, and the resolved ref
        // goes into the project reference that decides which deployment process is read.
        var gitRef = await gitRefResolver.Resolve(request.ProjectId, request.GitRef, cancellationToken);

        var projectReference = new GitProjectReference(project, gitRef);

        var response = await HandleInternal(
            projectReference,
            cancellationToken);

        return new GetResolvedDeploymentProcessBffInGitResponse(response);
    }

    async Task<CalvaDor.MessageContracts.Features.Projects.DeploymentProcessResource> HandleInternal(
        ProjectReference projectReference,
        CancellationToken cancellationToken)
    {
        var deploymentProcess = await deploymentProcessStore.GetAsync(projectReference.DeploymentProcessId, cancellationToken);
        // The response is built from what TryExpand returns, not from the process as loaded from
        // the store.
        var processTemplate = await processTemplateStepExpander.TryExpand(deploymentProcess, cancellationToken);

        return resourceCreator.Create(processTemplate);
    }
}

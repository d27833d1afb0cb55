/*
 * Builds a resolved deployment process resource for a project, from either the database or a Git
 * ref. Each Handle loads the project by id and runs the route guard for its storage kind; the Git
 * path also resolves the requested ref. Each then passes a project reference to HandleInternal.
 * HandleInternal picks the source of the process, runs it through
 * processTemplateStepExpander.TryExpand, and maps the result with the resource creator. Both
 * handlers return the resource itself rather than wrapping it in a response type.
 */
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Features.ProjectTemplates;
using Octopus.Core.Git;
using Octopus.Core.Infrastructure;
using Octopus.Core.Mapping.Mappings.DeploymentProcessMappings;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.DeploymentProcesses;

public class GetResolvedDeploymentProcessRequestHandler : IHandleRequest<MessageContracts.GetResolvedDeploymentProcessInDatabaseRequest, DeploymentProcessResource>, IHandleRequest<MessageContracts.GetResolvedDeploymentProcessInGitRequest, DeploymentProcessResource>
{
    readonly ICreateDeploymentProcessResourceFromDeploymentProcess resourceCreator;
    readonly IReadOnlyDocumentStore<Project, string> projectStore;
    readonly IReadOnlyDocumentStore<Model.Projects.DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore;
    readonly IGitRefResolver gitRefResolver;
    readonly IProcessTemplateStepExpander processTemplateStepExpander;
    readonly IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader;

    public GetResolvedDeploymentProcessRequestHandler(ICreateDeploymentProcessResourceFromDeploymentProcess resourceCreator, IReadOnlyDocumentStore<Project, string> projectStore, IReadOnlyDocumentStore<Model.Projects.DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore, IGitRefResolver gitRefResolver, IProcessTemplateStepExpander processTemplateStepExpander, IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader)
    {
        this.resourceCreator = resourceCreator;
        this.projectStore = projectStore;
        this.deploymentProcessStore = deploymentProcessStore;
        this.gitRefResolver = gitRefResolver;
        this.processTemplateStepExpander = processTemplateStepExpander;
        this.projectTemplateSnapshotLoader = projectTemplateSnapshotLoader;
    }

    public async Task<DeploymentProcessResource> Handle(MessageContracts.GetResolvedDeploymentProcessInDatabaseRequest request, CancellationToken cancellationToken)
    {
        var project = await projectStore.GetAsync(request.ProjectId.Value, cancellationToken);
        // The guard runs before HandleInternal, so neither the template loader nor the process
        // store is touched for a project this database route rejects.
        project.ThrowNonVersionControlledRouteErrorIfInGit();

        return await HandleInternal(new DatabaseProjectReference(project), cancellationToken);
    }

    public async Task<DeploymentProcessResource> Handle(MessageContracts.GetResolvedDeploymentProcessInGitRequest request, CancellationToken cancellationToken)
    {
        var project = await projectStore.GetAsync(request.ProjectId.Value, cancellationToken);
        project.ThrowVersionControlledRouteErrorIfInDatabase();

        // The ref is resolved for this project before the reference is built, so either the
        // template loader or the process store receives the resolved value.
        var gitRef = await gitRefResolver.Resolve(request.ProjectId, request.GitRef, cancellationToken);
        return await HandleInternal(new GitProjectReference(project, gitRef), cancellationToken);
    }

    async Task<DeploymentProcessResource> HandleInternal(ProjectReference projectReference, CancellationToken cancellationToken)
    {
        Model.Projects.DeploymentProcess deploymentProcess;
        // Both the template slug and the upgrade constraint must be non-null to take the template
        // path. A reference with only a slug, or only a constraint, falls through to the stored
        // process.
        if (projectReference.ProjectTemplateSlug is not null && projectReference.ProjectTemplateVersionUpgradeConstraint != null)
        {
            // The loader receives the whole reference, including any Git ref, and returns the
            // process built from the project template snapshot.
            deploymentProcess = await projectTemplateSnapshotLoader.LoadAsDeploymentProcessForTemplatedProject(projectReference,cancellationToken);
        }
        else
        {
            // This path reads the same process record the V2 handler would for this reference.
            deploymentProcess = await deploymentProcessStore.GetAsync(projectReference.DeploymentProcessId, cancellationToken);
        }

        // The value returned by TryExpand, not the loaded process, is mapped, so any steps the
        // expander replaces appear in the response. Either source path feeds into this step.
        var resolvedDeploymentProcess = await processTemplateStepExpander.TryExpand(deploymentProcess, cancellationToken);
        return resourceCreator.Create(resolvedDeploymentProcess);
    }
}

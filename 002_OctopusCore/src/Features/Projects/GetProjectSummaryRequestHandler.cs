/*
 * Reports three yes/no facts about a project: whether it has runbooks, whether its deployment
 * process has at least one element, and whether it has ever been deployed successfully. There are
 * two entry points, one for database-stored projects and one for version-controlled projects. Each
 * loads the project, rejects it if its storage kind does not match the route, and hands a project
 * reference to HandleInternal, which runs the shared queries. The Git route also resolves the
 * requested Git reference, and it may replace the runbook answer with one read from Git.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProjectTemplates;
using Octopus.Core.Git;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects;

public class GetProjectSummaryRequestHandler(
    IReadOnlyDocumentStore<Project, string> projectDocumentStore,
    IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore,
    IReadOnlyGitDocumentQuery<Runbook, RunbookIdentifier> runbookGitDocumentQuery,
    IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore,
    IReadOnlyDocumentStore<ServerTask, string> serverTaskDocumentStore,
    IGitRefResolver gitRefResolver,
    IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader
)
    : IHandleRequest<GetProjectSummaryInDatabaseRequest, GetProjectSummaryInDatabaseResponse>,
        IHandleRequest<GetProjectSummaryInGitRequest, GetProjectSummaryInGitResponse>
{
	public async Task<GetProjectSummaryInDatabaseResponse> Handle(
        GetProjectSummaryInDatabaseRequest request,
        CancellationToken cancellationToken)
    {
        var project = await projectDocumentStore.GetAsync(request.ProjectId.Value, cancellationToken);
        project.ThrowNonVersionControlledRouteErrorIfInGit();

        var (hasRunbooks, hasDeploymentProcess, hasBeenSuccessfullyDeployed) = await HandleInternal(new
            DatabaseProjectReference(project), cancellationToken);

        return new GetProjectSummaryInDatabaseResponse(hasRunbooks, hasDeploymentProcess, hasBeenSuccessfullyDeployed);
    }

    public async Task<GetProjectSummaryInGitResponse> Handle(
        GetProjectSummaryInGitRequest request,
        CancellationToken cancellationToken)
    {
        var project = await projectDocumentStore.GetAsync(request.ProjectId.Value, cancellationToken);
        project.ThrowVersionControlledRouteErrorIfInDatabase();

        // Resolved once so that both the shared queries and the runbook override below read the
        // same reference.
        var gitRef = await gitRefResolver.Resolve(request.ProjectId, request.GitRef, cancellationToken);

        var (hasRunbooks, hasDeploymentProcess, hasBeenSuccessfullyDeployed) = await HandleInternal(new
            GitProjectReference(project, gitRef), cancellationToken);

        // Once runbooks are converted, they're stored in git
        // (regularly stored in the database)
        if (project.PersistenceSettings is GitPersistenceSettings { ConversionState.RunbooksAreInGit: true })
        {
            // Overwrites the database runbook result for converted projects, because their
            // runbooks are read at the resolved Git reference; an empty result gives false.
            var gitRunbooks = (await runbookGitDocumentQuery.QueryAsync(project.Id.ToProjectId(), gitRef, cancellationToken)).ToList();
            hasRunbooks = gitRunbooks.Any();
        }

        return new GetProjectSummaryInGitResponse(hasRunbooks, hasDeploymentProcess, hasBeenSuccessfullyDeployed);
    }

    async Task<(bool hasRunbooks, bool hasDeploymentProcess, bool hasBeenSuccessfullyDeployed)> HandleInternal(
        ProjectReference projectReference,
        CancellationToken cancellationToken)
    {
        // Runs as the system runner and evaluates synchronously, unlike the other two queries.
        var hasRunbooks = runbookDocumentStore.AsSystemRunner().Query().Any(x => x.ProjectId == projectReference.Id);

        // If it's a templated project, the deployment process is calculated at runtime
        DeploymentProcess? deploymentProcess = projectReference.ProjectTemplateSlug != null && projectReference.ProjectTemplateVersionUpgradeConstraint != null
            ? await projectTemplateSnapshotLoader.LoadAsDeploymentProcessForTemplatedProject(projectReference, cancellationToken)
            : await deploymentProcessDocumentStore.GetOrNullAsync(projectReference.DeploymentProcessId, cancellationToken);
        // The null-conditional lifts the comparison, so when no process is found `null > 0` is
        // false; a missing process and an empty one both give false.
        var hasDeploymentProcess = deploymentProcess?.GetOrderedProcessElements().Count > 0;

        // A project counts as deployed only when one of its tasks has state Success and a Name of
        // exactly "Deploy"; other successful tasks do not count.
        var hasBeenSuccessfullyDeployed = await serverTaskDocumentStore.Query()
            .Where(task => task.ProjectId == projectReference.Id)
            .Where(task => task.State == ServerTaskState.Success)
            .Where(task => task.Name == "Deploy")
            .AnyAsync(cancellationToken);

        return (hasRunbooks, hasDeploymentProcess, hasBeenSuccessfullyDeployed);
    }
}

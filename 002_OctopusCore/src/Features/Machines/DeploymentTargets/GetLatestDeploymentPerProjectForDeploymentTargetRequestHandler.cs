/*
 * Builds a paged list with the most recently queued deployment task of each project that has
 * deployed to a given deployment target, optionally narrowed by a partial project name. Queries
 * over deployment-machine links, deployments, projects and server tasks are composed step by step
 * and only run at the final paged fetch, which also returns a total count. Each row that comes
 * back is then turned into a task resource and paired with its project's id, name and logo link.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;
using Octopus.Core.Features.ServerTasks.Mapping;
using Octopus.Core.Features.UserFavouriteProjects.Bff.Mapping;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using DeploymentTarget = Octopus.Core.Model.Machines.DeploymentTargets.DeploymentTarget;

namespace Octopus.Core.Features.Machines.DeploymentTargets;

public class GetLatestDeploymentPerProjectForDeploymentTargetRequestHandler(
    IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetStore,
    IQueryExecutorProvider queryExecutorProvider,
    IReadOnlyDocumentStore<Deployment, DeploymentId> deploymentDocumentStore,
    IReadOnlyDocumentStore<ServerTask, string> serverTaskStore,
    IReadOnlyDocumentStore<Project, string> projectDocumentStore,
    ICreateTaskResourceFromServerTask taskResourceFromServerTaskCreator)
    : IHandleRequest<GetLatestDeploymentPerProjectForDeploymentTargetRequest, GetLatestDeploymentPerProjectForDeploymentTargetResponse>
{
    public async Task<GetLatestDeploymentPerProjectForDeploymentTargetResponse> Handle(GetLatestDeploymentPerProjectForDeploymentTargetRequest request,
        CancellationToken cancellationToken)
    {
        var deploymentTarget = await deploymentTargetStore.GetAsync(request.Id.Value, cancellationToken);

        // Skip and take come from the request and are only applied in the paged fetch at the end.
        var (skip, take) = request.GetPaginationValues();
        var queryExecutor = await queryExecutorProvider.GetAsync(cancellationToken);
        // The link rows tie deployments to machines, and this filter keeps only the links for the
        // target loaded above.
        var deploymentRelatedMachines = queryExecutor.Query<DeploymentRelatedMachine>().Where(drm => drm.MachineId == deploymentTarget!.Id);

        var deployments = deploymentDocumentStore.Query().Join(deploymentRelatedMachines,
            deployment => deployment.Id,
            drm => drm.DeploymentId,
            (deployment, _) => deployment
        );

        // These inner joins drop any project that has no deployment linked to this target.
        var projectDeployments = projectDocumentStore.Query().FilterByPartialName(request.PartialName)
            .Join(deployments,
                project => project.Id,
                deployment => deployment.ProjectId.Value,
                (project, deployment) => new { Project = project, DeploymentTaskId = deployment.TaskId }
            );

        // Groups are per project id and ordered by project name. Within a group the task with the
        // latest QueueTime wins, so a project with tasks queued at 10:00 and 11:00 yields the
        // 11:00 one. Item1 is the page and Item2 the total count.
        var latestProjectLatestDeployments = await serverTaskStore.Query()
            .Join(projectDeployments,
                st => st.Id,
                pd => pd.DeploymentTaskId,
                (serverTask, projectDeployment) => new { projectDeployment.Project, ServerTask = serverTask })
            .GroupBy(item => item.Project.Id)
            .OrderBy(item => item.First().Project.Name)
            .Select(g => g.OrderByDescending(item => item.ServerTask.QueueTime).FirstOrDefault()) // group by id, order by name, return top deployment
            .ToListWithCountAsync(skip, take, cancellationToken);

        var latestProjectDeployments = new List<LatestProjectDeployment>();
        foreach (var projectDeploymentServerTask in latestProjectLatestDeployments.Item1)
        {
            // FirstOrDefault can yield null for a group, and such rows are skipped.
            if (projectDeploymentServerTask is null) continue;
            // Task resources are created one at a time, in page order.
            var taskResource = await taskResourceFromServerTaskCreator.Create(projectDeploymentServerTask.ServerTask, cancellationToken);
            var latestProjectDeployment = new LatestProjectDeployment(projectDeploymentServerTask.Project.Id.ToProjectId(),
                projectDeploymentServerTask.Project.Name, projectDeploymentServerTask.Project.GetProjectLogoLink(), taskResource);
            latestProjectDeployments.Add(latestProjectDeployment);
        }

        // The count passed here is the query's total, which does not change when null rows are
        // skipped.
        return new GetLatestDeploymentPerProjectForDeploymentTargetResponse(latestProjectDeployments.ToPaginatedCollection(take, latestProjectLatestDeployments.Item2));
    }
}

/*
 * Answers a paged request for the server tasks tied to one deployment target, newest queue time
 * first. Handle loads the target, gets a query executor and builds two ServerTask queries. The
 * deployment query joins deployment-to-machine link rows to deployments and then to their tasks.
 * The runbook run query comes from GetRunbookRunTasksQuery, given the same target and executor.
 * The request's Type picks one query, or unions both when it is null. The chosen query is ordered,
 * paged and counted, and each page is mapped to task resources and wrapped in a paginated
 * collection whose links use the space's machine tasks route.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;
using Octopus.Core.Features.ServerTasks.Mapping;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentTargets;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Features.Machines.DeploymentTargets;

/// <summary>
/// Orchestrates the retrieval of deployment and runbook run tasks for a deployment target.
/// </summary>
internal partial class GetTasksForDeploymentTargetRequestHandler : IHandleRequest<GetTasksForDeploymentTargetRequest, GetTasksForDeploymentTargetResponse>
{
    readonly IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetStore;
    readonly IReadOnlyDocumentStore<ServerTask, string> serverTaskStore;
    /// <summary>
    /// Deployments are keyed by a typed DeploymentId rather than a string, which is why the join in
    /// GetDeploymentTasksQuery matches deployment.Id against the link row's DeploymentId.
    /// </summary>
    readonly IReadOnlyDocumentStore<Deployment, CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentId> deploymentDocumentStore;
    readonly IReadOnlyDocumentStore<RunbookRun, string> runbookRunDocumentStore;
    readonly IQueryExecutorProvider queryExecutorProvider;
    readonly ICreateTaskResourceFromServerTask taskResourceFromServerTaskCreator;
    readonly IOctopusDbContextProvider dbContextProvider;

    public GetTasksForDeploymentTargetRequestHandler(
        IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetStore,
        IReadOnlyDocumentStore<ServerTask, string> serverTaskStore,
        IReadOnlyDocumentStore<Deployment, CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentId> deploymentDocumentStore,
        IReadOnlyDocumentStore<RunbookRun, string> runbookRunDocumentStore,
        IQueryExecutorProvider queryExecutorProvider,
        ICreateTaskResourceFromServerTask taskResourceFromServerTaskCreator,
        IOctopusDbContextProvider dbContextProvider)
    {
        this.deploymentTargetStore = deploymentTargetStore;
        this.serverTaskStore = serverTaskStore;
        this.deploymentDocumentStore = deploymentDocumentStore;
        this.runbookRunDocumentStore = runbookRunDocumentStore;
        this.queryExecutorProvider = queryExecutorProvider;
        this.taskResourceFromServerTaskCreator = taskResourceFromServerTaskCreator;
        this.dbContextProvider = dbContextProvider;
    }

    public async Task<GetTasksForDeploymentTargetResponse> Handle(GetTasksForDeploymentTargetRequest request, CancellationToken cancellationToken)
    {
        // The target is loaded first so that the joins filter on the stored target's Id and not on
        // the raw request value.
        var deploymentTarget = await deploymentTargetStore.GetAsync(request.Id.Value, cancellationToken);
        var queryExecutor = await queryExecutorProvider.GetAsync(cancellationToken);

        // Both queries are only composed here; nothing runs against the database until
        // ToListWithCountAsync.
        var deploymentTasksQuery = GetDeploymentTasksQuery(deploymentTarget, queryExecutor);
        var runbookRunTasksQuery = GetRunbookRunTasksQuery(deploymentTarget, queryExecutor);

        IQueryable<ServerTask> serverTasksQuery;

        // A null Type returns deployment and runbook run tasks together through Union. An enum
        // value other than Deployment or Runbook falls to the discard arm and raises a
        // DomainException naming that value.
        if (request.Type == null)
            serverTasksQuery = deploymentTasksQuery.Union(runbookRunTasksQuery);
        else
            serverTasksQuery = request.Type switch
            {
                DeploymentTargetTaskType.Deployment => deploymentTasksQuery,
                DeploymentTargetTaskType.Runbook => runbookRunTasksQuery,
                _ => throw new DomainException($"Invalid Type {request.Type}.")
            };

        // Passes 0 and 30 to GetPaginationValues. The resulting skip and take are reused for the
        // query and for the collection links, so the page fetched and the page described always
        // agree.
        var (skip, take) = request.GetPaginationValues(0, 30);

        // Ordering is applied before paging so that, for example, skip 30 take 30 returns tasks 31
        // to 60 by descending QueueTime. totalCount is the count of the whole filtered query, not
        // of the page.
        var (serverTasks, totalCount) = await serverTasksQuery
            .OrderByDescending(st => st.QueueTime)
            .ToListWithCountAsync(skip, take, cancellationToken);

        // The route, skip, take, totalCount and the anonymous id value together let the paginated
        // collection build its links for this machine.
        return new GetTasksForDeploymentTargetResponse(
            (await taskResourceFromServerTaskCreator.CreateMany(serverTasks, cancellationToken))
            .ToPaginatedCollection(Route.Api.ForSpace(request.SpaceId).Machines.GetTasks, skip, take, totalCount, new { id = request.Id })
        );
    }

    /// <summary>
    /// Builds two inner joins. Link rows for this machine match deployments on DeploymentId, and
    /// those deployments match server tasks where the task Id equals the deployment's TaskId.
    /// Deployments with no matching task row drop out.
    /// </summary>
    IQueryable<ServerTask> GetDeploymentTasksQuery(DeploymentTarget deploymentTarget, IOctopusQueryExecutor queryExecutor)
    {
        var deploymentForMachineQuery = queryExecutor
            .Query<DeploymentRelatedMachine>()
            .Where(drm => drm.MachineId == deploymentTarget.Id);

        var deploymentsForMachineQry = deploymentDocumentStore.Query()
            .Join(deploymentForMachineQuery,
                deployment => deployment.Id,
                drm => drm.DeploymentId,
                (deployment, _) => deployment);

        return serverTaskStore.Query()
            .Join(deploymentsForMachineQry,
                st => st.Id,
                deployment => deployment.TaskId,
                (st, _) => st);
    }
}

/*
 * Lists deployments one page at a time. The request's id, project, environment, channel, tenant
 * and partial name filters narrow the deployment query. An optional task state filter then keeps
 * only deployments whose server task is in that state. The page is sorted newest first and mapped
 * to resources, together with its total count and the index route.
 */
using System.Linq.Expressions;
using Octopus.Core.Extensions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Octopus.Core.Features.Deployments.Mapping;
using Octopus.Core.Features.ServerTasks.Mapping;
using Octopus.Core.Infrastructure;
using Octopus.Core.Persistence;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Routes;

namespace Octopus.Core.Features.Deployments;

class GetDeploymentsRequestHandler : IHandleRequest<GetDeploymentsRequest, GetDeploymentsResponse>
{
    private readonly IReadOnlyDocumentStore<Deployment, DeploymentId> deploymentDocumentStore;
    private readonly IReadOnlyDocumentStore<ServerTask, string> serverTaskDocumentStore;

    public GetDeploymentsRequestHandler(IReadOnlyDocumentStore<Deployment, DeploymentId> deploymentDocumentStore, IReadOnlyDocumentStore<ServerTask, string> serverTaskDocumentStore)
    {
        this.deploymentDocumentStore = deploymentDocumentStore;
        this.serverTaskDocumentStore = serverTaskDocumentStore;
    }

    public async Task<GetDeploymentsResponse> Handle(GetDeploymentsRequest request, CancellationToken cancellationToken)
    {
        var (skip, take) = request.GetPaginationValues(0, 30);

        var result = deploymentDocumentStore.Query()
            .FilterByDeploymentIds(request.Ids)
            .FilterByProjectIds(request.Projects)
            .FilterByEnvironmentIds(request.Environments)
            .FilterByChannelIds(request.Channels)
            .FilterByTenantIds(request.Tenants)
            .FilterByPartialName(request.PartialName);

        // The task id query is not run on its own but composed into the Contains filter. Any
        // deployment whose TaskId belongs to no task in the requested state drops out.
        if (request.TaskState.HasValue)
        {
            var requestedState = request.TaskState.Value.ToServerTaskState();
            var taskIdsInState = serverTaskDocumentStore.Query()
                .Where(x => x.State == requestedState)
                .Select(x => x.Id);

            result = result.Where(d => taskIdsInState.Contains(d.TaskId));
        }

        // Sorting before paging keeps pages in Created order, newest first. The count covers all
        // matching deployments, not just this page.
        var (deployments, count) = await result.OrderByDescending(x => x.Created).ToListWithCountAsync(skip, take, cancellationToken);

        // Each deployment is mapped with ToDeploymentResource, and the same skip, take and count
        // feed the paginated collection.
        return new GetDeploymentsResponse(deployments.Select(d => d.ToDeploymentResource()).ToPaginatedCollection(Route.Api.ForSpace(request.SpaceId).Deployments.Index, skip, take, count, request));
    }
}

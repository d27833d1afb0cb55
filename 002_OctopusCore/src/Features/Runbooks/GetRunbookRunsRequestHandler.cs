/*
 * Answers a paged request for runbook runs. It builds one query over stored runbook runs, narrowed
 * by the request's project, environment, tenant, runbook, partial-name and id criteria. It can
 * also keep only runs whose server task is in a requested state. It then sorts newest first,
 * fetches one page with the total match count, and maps each run to a resource in a paginated
 * collection tied to the space's runbook-runs index route.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Runbooks.Mapping;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Features.ServerTasks.Mapping;
using Octopus.Core.Infrastructure;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Runbooks
{
    class GetRunbookRunsRequestHandler : IHandleRequest<GetRunbookRunsRequest, GetRunbookRunsResponse>
    {
        readonly IReadOnlyDocumentStore<Model.Projects.RunbookRun, string> runbookRunStore;
        readonly IReadOnlyDocumentStore<Model.ServerTasks.ServerTask, string> tasksStore;

        public GetRunbookRunsRequestHandler(IReadOnlyDocumentStore<Model.Projects.RunbookRun, string> runbookRunStore,
            IReadOnlyDocumentStore<Model.ServerTasks.ServerTask, string> tasksStore)
        {
            this.runbookRunStore = runbookRunStore;
            this.tasksStore = tasksStore;
        }

        public async Task<GetRunbookRunsResponse> Handle(GetRunbookRunsRequest request,
            CancellationToken cancellationToken)
        {

            var runbookRunsQuery = runbookRunStore.Query()
                .FilterByProjectIds(request.Projects)
                .FilterByEnvironmentIds(request.Environments)
                .FilterByTenantIds(request.Tenants)
                .FilterByRunbookIds(request.Runbooks)
                .FilterByPartialName(request.PartialName)
                .FilterByIds(request.Ids);

            if (request.TaskState is not null)
            {
                // Converts the requested state into the task model's state type so it can be
                // compared with stored tasks.
                var requestedState = request.TaskState.Value.ToServerTaskState();
                var taskIdsInState = tasksStore.Query()
                    .Where(t => t.State == requestedState)
                    .Select(t => t.Id);
                // Keeps runs whose TaskId is among the ids of tasks in that state; the task query
                // is not enumerated here, only used inside this filter.
                runbookRunsQuery = runbookRunsQuery.Where(d => taskIdsInState.Contains(d.TaskId));
            }

            // Skip and take come from the request, with 0 and 30 passed as the fallback values.
            var (skip, take) = request.GetPaginationValues(0, 30);
            // Sorting by Created before paging gives each page a fixed slice, newest first; with
            // 75 matches, skip 30 and take 30 return runs 31 to 60 and a total of 75.
            var (runbookRuns, totalRunbookRuns) = await runbookRunsQuery
                .OrderByDescending(r => r.Created)
                .ToListWithCountAsync(skip, take, cancellationToken);

            return new GetRunbookRunsResponse(
                runbookRuns.Select(r => r.ToRunbookRunResource())
                    .ToPaginatedCollection(Route.Api.ForSpace(request.SpaceId).RunbookRuns.Index, skip, take,
                        totalRunbookRuns, request)
            );
        }
    }
}

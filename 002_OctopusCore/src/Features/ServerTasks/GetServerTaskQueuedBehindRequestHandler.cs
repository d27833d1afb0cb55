/*
 * Answers a request for a server task by listing the other tasks that share its concurrency tag:
 * the ones executing now, and up to ten queued ones picked by a filter on the tag, queue time and
 * id. The handler loads the task through the document store. It returns two empty arrays when the
 * task has no tag or is in neither a queued nor a running state. Otherwise it runs two queries and
 * converts each result list to task resources through the injected creator. The executing tasks
 * are queried through the document store, while the queued ones go through the query executor's
 * WithoutScoping path.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ServerTasks.Mapping;
using Octopus.Core.Features.ServerTasks.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Features.ServerTasks
{
    public class GetServerTaskQueuedBehindRequestHandler : IHandleRequest<GetServerTaskQueuedBehindRequest, GetServerTaskQueuedBehindResponse>
    {
        readonly IReadOnlyDocumentStore<ServerTask, string> serverTaskStore;
        readonly IOctopusQueryExecutor queryExecutor;
        readonly ICreateTaskResourceFromServerTask taskResourceFromServerTaskCreator;

        public GetServerTaskQueuedBehindRequestHandler(IReadOnlyDocumentStore<ServerTask, string> serverTaskStore,
            ICreateTaskResourceFromServerTask taskResourceFromServerTaskCreator,
            IOctopusQueryExecutor queryExecutor)
        {
            this.serverTaskStore = serverTaskStore;
            this.taskResourceFromServerTaskCreator = taskResourceFromServerTaskCreator;
            this.queryExecutor = queryExecutor;
        }

        /// <summary>
        /// Built once for the type. Distinct drops any state that appears in both the queued and
        /// the running sets, so the Contains check below sees each state once.
        /// </summary>
        private static readonly ServerTaskState[] RunningOrQueued = ServerTaskStates.Queued.Concat(ServerTaskStates.Running).Distinct().ToArray();

        public async Task<GetServerTaskQueuedBehindResponse> Handle(GetServerTaskQueuedBehindRequest request, CancellationToken cancellationToken)
        {
            var theTask = await serverTaskStore.GetAsync(request.Id.Value, cancellationToken);

            // The null-forgiving use of ConcurrencyTag in the queued query depends on this null
            // check returning early.
            if (theTask.ConcurrencyTag is null || !RunningOrQueued.Contains(theTask.State))
            {
                // If this task doesn't have a ConcurrencyTag, or has already been completed, then just return no tasks
                return new GetServerTaskQueuedBehindResponse(Array.Empty<TaskResource>(), Array.Empty<TaskResource>());
            }

            // Only return the other tasks which the user could also retrieve this task
            // We won't actually tell them which ones they can't see, but we can assume
            // that anything actually queued behind them they would have visibility of
            // if they could see the task
            var (runningTasks, runningTasksCount) = await serverTaskStore.Query()
                .Where(t => t.ConcurrencyTag == theTask.ConcurrencyTag)
                .Where(t => t.State == ServerTaskState.Executing)
                .Where(t => t.Id != theTask.Id)
                .OrderByDescending(t => t.StartTime)
                .ThenByDescending(t => t.Id)
                .ToListWithCountAsync(0, int.MaxValue, cancellationToken);
            
            // The executing tasks were fetched with take int.MaxValue, so every matching task is
            // converted. They are ordered by newest start time, with the id descending as
            // tie-breaker.
            var resourcedRunningTasks = await taskResourceFromServerTaskCreator.CreateMany(runningTasks, cancellationToken);

            // Queued tasks are ordered by Weight descending and capped at skip 0, take 10. The
            // returned count is not passed into the response.
            var (queuedTasks, queuedTasksCount) = await queryExecutor.WithoutScoping()
                .Query<ServerTask>()
                .FilterQueuedTasksBy(theTask.ConcurrencyTag!, theTask.QueueTime, theTask.Id)
                .OrderByDescending(s => s.Weight)
                .ToListWithCountAsync(skip: 0, take: 10, cancellationToken: cancellationToken);
                
            var resourcedQueuedTasks = await taskResourceFromServerTaskCreator.CreateMany(queuedTasks, cancellationToken);

            // Running tasks come first and queued tasks second, matching the response
            // constructor's argument order.
            return new GetServerTaskQueuedBehindResponse(resourcedRunningTasks,
                                                         resourcedQueuedTasks);
        }
    }
}

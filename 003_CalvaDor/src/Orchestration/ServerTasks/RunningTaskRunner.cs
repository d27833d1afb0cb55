using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.Correlation;
using Octopus.Core.Infrastructure.DependencyInjection;
using Octopus.Core.Infrastructure.ExecutionContext;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Persistence.Database.Functions.Relational.Queryable;
using Octopus.Core.Security.Restrictions.ModelRestrictionMap.ServerTaskRestrictions;
using Octopus.Core.Tasks;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.Shared.Util;
using Octopus.Time;
using Serilog;
using Serilog.Context;
using CorrelationId = Octopus.Core.Infrastructure.Correlation.CorrelationId;

namespace CalvaDor.Orchestration.ServerTasks
{
    public class RunningTaskRunner : IRunningTaskRunner
    {
        readonly ILifetimeScope lifetimeScope;
        readonly ILogger logger;
        readonly IClock clock;
        readonly IRunningTaskLookup runningTaskLookup;
        readonly IBlockingThreadCoordinator blockingThreadCoordinator;

        public RunningTaskRunner(
            ILifetimeScope lifetimeScope,
            ILogger logger,
            IClock clock,
            IRunningTaskLookup runningTaskLookup,
            IBlockingThreadCoordinator blockingThreadCoordinator)
        {
            this.lifetimeScope = lifetimeScope;
            this.logger = logger;
            this.clock = clock;
            this.runningTaskLookup = runningTaskLookup;
            this.blockingThreadCoordinator = blockingThreadCoordinator;
        }

        public async Task Dispatch(IRunningTask task, CorrelationId correlationId, CancellationToken cancellationToken)
        {
            var taskScopeTag = MatchingScopeLifetimeTags.OctopusTaskScope;
            // The scope is tagged for the task and disposed when Dispatch returns, so everything
            // resolved in it lives only for this run.
            await using var workScope = lifetimeScope.BeginLifetimeScopeForRunningTask(taskScopeTag, task);
            workScope.Resolve<ICorrelationIdProvider>().AdoptCorrelationId(correlationId);
            workScope.Resolve<IExecutionContextProvider>().SetContext(task.RootTaskControllerType.Name);

            var correlationIdMessageContract = task.TaskLog.CorrelationId.ToCorrelationId();
            var tasklogStack = workScope.Resolve<ITaskLogStack>();
            using var _ = tasklogStack.BeginScope(correlationIdMessageContract);
            //Sadly we were force to create this ILogger wrapper because ILog is global, and we need to enrich it with DI info like SpaceId and CorrelationId
            using (LogContext.PushProperty("TaskId", task.TaskId))
            using (LogContext.PushProperty("SourceContext", "TaskQueue"))
            using (LogContext.PushProperty("SpaceId", task.SpaceId))
            using (LogContext.PushProperty("CorrelationId", correlationId))
            using (LogContext.PushProperty("TaskType", task.RootTaskControllerType.Name))
            using (var operation = logger.BeginTimedOperation("Executing task {Description}", task.Description))
            {
                try
                {
                    await ((ITaskController)workScope.Resolve(task.RootTaskControllerType,
                        new TypedParameter(typeof(ITaskLog), task.TaskLog))).Execute(cancellationToken);
                }
                catch (OperationCanceledException ex) when (!task.CancellationToken.IsCancellationRequested)
                    //Note: We use an explicitly named cancellationToken not the one off of the task for a reason
                {
                    // An OperationCanceledException while the task's own token is not cancelled is
                    // rethrown as InvalidOperationException, with the original kept as the inner
                    // exception.
                    throw new InvalidOperationException(
                        "An unexpected OperationCanceledException was thrown while executing a task, but the task is not cancelled",
                        ex);
                }
                finally
                {
                    // The timed operation is completed on success and on failure alike.
                    operation.Complete();
                }
            }
        }

        /// <summary>
        /// Records the end of a run under a row lock, then frees its lookup entry and wakes the
        /// queue thread.
        /// </summary>
        public async Task Complete(IRunningTask running, CancellationToken cancellationToken)
        {
            var taskId = running.TaskId.ToServerTaskId();
            await using var scope = lifetimeScope.BeginLifetimeScopeForServerTask(
                MatchingScopeLifetimeTags.OctopusTaskScope, taskId, running.SpaceId);

            var unitOfWorkExecutor = scope.Resolve<IUnitOfWorkExecutor>();

            logger.Verbose("Marking task {Task} as complete", taskId);

            await unitOfWorkExecutor.Execute<IQueryExecutorProvider>(async (provider, ct) =>
            {
                var transaction = await provider.GetAsync(ct);
                var now = clock.GetUtcTime();

                var serverTaskId = taskId.Value;
                // The row and update locks are held until the unit of work ends, so concurrent
                // completions of the same task are serialised and each sees the other's write.
                var task = await transaction.Query<ServerTask>()
                    .WithTableHints(TableHint.RowLock, TableHint.UpdLock)
                    .Where(x => x.Id == serverTaskId)
                    .FirstOrDefaultAsync(ct); // Note: We have to get the task directly from the db to make sure so we can have an exclusive lock to prevent Mutli-Admin issues

                // With no record nothing is written, but the task is still removed from the lookup
                // and the queue is still pulsed.
                if (task == null)
                {
                    // Not sure this would ever actually happen
                    return;
                }

                var isPaused = running.IsPaused();

                // Cancellation wins over pause, so a paused run whose record is already cancelling
                // or cancelled is finished with Done.
                if (isPaused && task.State is ServerTaskState.Canceled or ServerTaskState.Cancelling)
                {
                    // Cannot transition the task to pause as the task has already completed as we cannot go from cancel -> pause
                    isPaused = false;
                }

                if (isPaused)
                {
                    task.TryPauseAndRequeue();
                }
                else
                {
                    // The task counts as cancelled only when the final exception unpacks to an
                    // OperationCanceledException.
                    task.Done(now, running.FinalException?.PrettyPrint(),
                        running.FinalException?.UnpackFromContainers() is OperationCanceledException);
                    // Note: It seems clear that we are handling the Paused state as a special case.
                    //       While it makes it harder to reason about what the final state for the task can be,
                    //       without a more invasive change, pausing is sufficiently different that we have been forced to do this for now.
                }

                // Duration is added, not assigned, so time builds up across paused and requeued
                // runs. Convert.ToInt32 rounds to the nearest even integer: 12.5s adds 12, 13.5s
                // adds 14.
                task.DurationSeconds += Convert.ToInt32(running.Elapsed.TotalSeconds);
                task.BumpLastModified(now);

                transaction.Update(task);
            }, cancellationToken, "RunningTaskRunner.Complete");

            // This runs only after the unit of work returns. If it throws, the task stays in the
            // lookup and the queue is not pulsed.
            runningTaskLookup.TryRemove(taskId, out var _);
            //Trigger the thread that will look at the database to see if there are any pending tasks
            blockingThreadCoordinator.Pulse("ServerTaskQueue");
        }
    }
}

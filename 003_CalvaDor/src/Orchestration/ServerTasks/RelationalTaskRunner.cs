/*
 * Runs server tasks in this process and tracks each one in a shared running-task lookup keyed by
 * task id. Execute builds a RunningTask, adds it to the lookup and starts it. The RunningTask is
 * given TaskComplete as its completion callback, which writes the final state to the database,
 * removes the entry and wakes the task queue. The first Execute call also starts a background loop
 * that keeps running until DisposeAsync. On each pass the loop loads the tracked tasks that are
 * still in a running state. It cancels tasks marked Cancelling or past their execution expiry and
 * retries completion for tasks whose completion write failed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.DependencyInjection;
using Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Persistence.Database.Functions.Relational.Queryable;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Restrictions.ModelRestrictionMap.ServerTaskRestrictions;
using Octopus.Core.Tasks;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Orchestration.Logging;
using CalvaDor.Orchestration.ServerTasks.FeatureToggles;
using CalvaDor.Orchestration.ServerTasks.TaskNaming;
using CalvaDor.Orchestration.TaskQueue;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Diagnostics;
using Octopus.Shared.Util;
using Octopus.Time;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks
{
    public class RelationalTaskRunner : TaskQueue.ITaskRunner, IAsyncDisposable
    {
        /// <summary>
        /// This default waits 4 seconds between cancellation sweeps; the second constructor accepts
        /// any other interval.
        /// </summary>
        private static readonly TimeSpan DefaultIntervalBetweenCancellationChecks = TimeSpan.FromSeconds(4);

        private readonly IClock clock;
        private readonly ILifetimeScope lifetimeScope;
        private readonly IRawRelationalStore store;
        /// <summary>
        /// DisposeAsync cancels this source, which ends the cancellation loop and cancels any
        /// in-flight sweep query.
        /// </summary>
        private readonly CancellationTokenSource shutdownSource = new();
        private readonly TimeSpan intervalBetweenCancellationChecks;
        private readonly IBlockingThreadCoordinator blockingThreadCoordinator;
        private readonly IServerTaskRegistrations serverTaskRegistrations;
        private readonly ILogger logger;
        readonly ITaskLogFactory taskLogFactory;
        private readonly IRunningTaskLookup runningTaskLookup;
        private readonly ServerTaskSystemErrorLoggingFeatureToggle serverTaskSystemErrorLoggingFeatureToggle;
        private readonly RunningServerTaskMetricsProducer runningServerTaskMetricsProducer;
        /// <summary>
        /// Stays null until the first Execute call and is awaited by DisposeAsync so that the loop
        /// finishes before the source is disposed.
        /// </summary>
        private Task? cancelCheckTask;

        public RelationalTaskRunner(
            ILifetimeScope lifetimeScope,
            IRawRelationalStore store,
            IBlockingThreadCoordinator blockingThreadCoordinator,
            IServerTaskRegistrations serverTaskRegistrations,
            ILogger logger,
            ITaskLogFactory taskLogFactory,
            IClock clock,
            IRunningTaskLookup runningTaskLookup,
            ServerTaskSystemErrorLoggingFeatureToggle serverTaskSystemErrorLoggingFeatureToggle,
            RunningServerTaskMetricsProducer runningServerTaskMetricsProducer)
            : this(
                lifetimeScope,
                store,
                blockingThreadCoordinator,
                serverTaskRegistrations,
                DefaultIntervalBetweenCancellationChecks,
                logger,
                taskLogFactory,
                clock,
                runningTaskLookup,
                serverTaskSystemErrorLoggingFeatureToggle,
                runningServerTaskMetricsProducer
            )
        {
        }

        public RelationalTaskRunner(
            ILifetimeScope lifetimeScope,
            IRawRelationalStore store,
            IBlockingThreadCoordinator blockingThreadCoordinator,
            IServerTaskRegistrations serverTaskRegistrations,
            TimeSpan intervalBetweenCancellationChecks,
            ILogger logger,
            ITaskLogFactory taskLogFactory,
            IClock clock,
            IRunningTaskLookup runningTaskLookup,
            ServerTaskSystemErrorLoggingFeatureToggle serverTaskSystemErrorLoggingFeatureToggle,
            RunningServerTaskMetricsProducer runningServerTaskMetricsProducer
        )
        {
            this.lifetimeScope = lifetimeScope;
            this.store = store;
            this.blockingThreadCoordinator = blockingThreadCoordinator;
            this.serverTaskRegistrations = serverTaskRegistrations;
            // Everything this runner logs goes through the TaskQueueLogger wrapper, not the
            // injected logger directly.
            this.logger = new TaskQueueLogger(logger);
            this.taskLogFactory = taskLogFactory;
            this.clock = clock;
            this.runningTaskLookup = runningTaskLookup;
            this.serverTaskSystemErrorLoggingFeatureToggle = serverTaskSystemErrorLoggingFeatureToggle;
            this.intervalBetweenCancellationChecks = intervalBetweenCancellationChecks;
            this.runningServerTaskMetricsProducer = runningServerTaskMetricsProducer;
        }

        public async Task Execute(ServerTask task, CancellationToken cancellationToken, bool waitForCompletion = false)
        {
            using var activity = ActivitySources.TaskQueue.StartActivity("RelationalTaskRunner.Execute");

            // The loop is started before the pipeline check, so even a skipped V2Resilient task
            // starts it; later calls reuse the same task.
            cancelCheckTask ??= RunCancellationCheck();

            // These tasks are never added to the lookup, so the sweeps and TaskComplete never see
            // them.
            if (task.ExecutionPipeline == ExecutionPipeline.V2Resilient)
            {
                Log.Information("Task {Task} is being run on ExecutionsV2 pipeline, and is not processed by the relational task runner.", task.Id);
                return;
            }

            var (controllerType, arguments) = serverTaskRegistrations.GetControllerAndArgumentsForTask(task);

            var taskId = task.Id.ToServerTaskId();
            var correlationId = task.GetCorrelationId();
            var taskLog = taskLogFactory.Create(correlationId);

            // TaskComplete is handed in as the callback that the running task invokes when it
            // finishes.
            var running = new RunningTask(taskId, task.SpaceId, taskLog, taskLogFactory, task.Description, task.AdditionalDescription, controllerType,
                arguments, lifetimeScope,
                TaskComplete, logger,
                TaskName.From(task), serverTaskSystemErrorLoggingFeatureToggle,
                runningServerTaskMetricsProducer);

            // A duplicate id throws before anything starts, and the entry already in the lookup is
            // left untouched.
            if (!runningTaskLookup.TryAdd(taskId, running))
            {
                throw new InvalidOperationException(
                    $"The task '{task.Id}' appears to have been attempted to start twice - a new call to Execute was made while the task was already executing.");
            }

            // With waitForCompletion, cancelling the caller's token cancels the running task;
            // otherwise no registration is made and there is nothing to dispose.
            await using var cancellationRegister = waitForCompletion ? cancellationToken.Register(() => running.Cancel()) : (CancellationTokenRegistration?)null;

            try
            {
                await running.Start(cancellationToken);
            }
            catch
            {
                // The entry is removed when Start fails, so the same id can be executed again; the
                // exception is then rethrown.
                runningTaskLookup.TryRemove(taskId, out _);
                throw;
            }

            // Without waitForCompletion the method returns as soon as Start returns, and
            // completion is reported only through TaskComplete.
            if (waitForCompletion) await running.WaitForCompletion();
        }

        private async Task TaskComplete(ServerTaskId taskId, SpaceId spaceId, Exception? error, CancellationToken cancellationToken)
        {
            // running is null if the id is no longer tracked; the task is then marked Done and no
            // elapsed time is added.
            runningTaskLookup.TryGetValue(taskId, out var running);

            await using var scope = lifetimeScope.BeginLifetimeScopeForServerTask(MatchingScopeLifetimeTags.OctopusTaskScope, taskId, spaceId);
            var unitOfWork = scope.Resolve<IUnitOfWorkExecutor>();
            logger.Verbose("Marking task {Task} as complete", taskId);
            await unitOfWork.Execute<IQueryExecutorProvider>(async (provider, ct) =>
            {
                var transaction = await provider.GetAsync(ct);
                var now = clock.GetUtcTime();
                var serverTaskId = taskId.Value;
                // RowLock and UpdLock hold the row from this read until the transaction ends, so
                // concurrent writers to the same task wait instead of overwriting this update.
                var serverTask = await transaction.Query<ServerTask>()
                    .WithTableHints(TableHint.RowLock, TableHint.UpdLock)
                    .Where(x => x.Id == serverTaskId)
                    .FirstOrDefaultAsync(ct);
                if (serverTask == null)
                    return; // Impossible, the task couldn't have cancelled if it's inflight.

                // A paused task is put back on the queue rather than finished.
                if (running != null && running.IsPaused())
                {
                    serverTask.TryPauseAndRequeue();
                }
                else
                {
                    // The cancelled flag is true only when the unwrapped error is an
                    // OperationCanceledException; a null error gives a null message and false.
                    serverTask.Done(now, error?.PrettyPrint(), error?.UnpackFromContainers() is OperationCanceledException);
                }

                // Add the elapsed task time to a duration that was saved in a previous attempt to run the task.
                if (running != null)
                {
                    // Convert.ToInt32 rounds to the nearest whole number, with halves going to the
                    // even one: 12.6 s adds 13, 12.5 s adds 12.
                    serverTask.DurationSeconds += Convert.ToInt32(running.Elapsed.TotalSeconds);
                }
                serverTask.BumpLastModified(now);

                transaction.Update(serverTask);
            }, cancellationToken, "RelationalTaskRunner.TaskComplete");

            // If the unit of work throws, this line and the pulse are skipped, so the task stays
            // in the lookup where later sweeps can still reach it.
            runningTaskLookup.TryRemove(taskId, out _);
            // Wakes anything waiting on the "ServerTaskQueue" name, so the queue does not have to
            // wait out its own interval before the next check.
            blockingThreadCoordinator.Pulse("ServerTaskQueue");
        }

        #region Cancel task

        async Task RunCancellationCheck()
        {
            Activity.Current = null; // detach from current activity, because this is a long running task that would span the backup/restore of an octopus instance
            // ReSharper disable FunctionNeverReturns
            while (!shutdownSource.IsCancellationRequested)
            {
                try
                {
                    // If this check throws, the Pause below is skipped and the loop checks again
                    // straight away.
                    await CheckForCancellationOrPause(shutdownSource.Token);
                    // The wait between sweeps takes the shutdown token, so shutdown can cancel it.
                    await blockingThreadCoordinator.Pause("ServerTaskCancellation", intervalBetweenCancellationChecks, shutdownSource.Token);
                }
                catch (OperationCanceledException) when (shutdownSource.IsCancellationRequested)
                {
                    //Just exit the loop gracefully at shutdown
                }
                catch (Exception ex)
                {
                    // Other errors are only logged, so the loop keeps running.
                    logger.Error(ex, "An error occurred when checking for canceled tasks");
                }
            }
            // ReSharper restore FunctionNeverReturns
        }

        async Task CheckForCancellationOrPause(CancellationToken cancellationToken)
        {
            using var activity = ActivitySources.Default.StartActivity("RelationalTaskRunner.CheckForCancellationOrPause");
            // Each task is checked in its own try, so one failing task does not stop the others
            // being checked.
            foreach (var task in await GetOwnedExecutingAndCancellingTasks(cancellationToken))
            {
                try
                {
                    await CheckForTaskCancellationOrPause(task, cancellationToken);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "An error occurred when checking for cancelling or paused for task {TaskId}", task.Id);
                }
            }
        }

        async Task CheckForTaskCancellationOrPause(ServerTask serverTask, CancellationToken cancellationToken)
        {
            runningTaskLookup.TryGetValue(serverTask.Id.ToServerTaskId(), out var task);

            // Tasks that this runner does not track, or that have no start time, are skipped.
            if (task is null || serverTask.StartTime is null)
            {
                return;
            }

            // A task whose completion write failed gets another completion attempt and skips the
            // cancellation check on this pass.
            if (task.FailedToComplete)
            {
                await ReAttemptCompleteTaskLogException(serverTask.Id.ToServerTaskId(), task, cancellationToken);
                return;
            }

            // && binds tighter than ||, so Cancelling alone is enough. For an Executing task with
            // a 30-minute expiry that started 31 minutes ago, 31 ≥ 30, so it is cancelled. An
            // expiry of TimeSpan.Zero means there is no time limit.
            var taskShouldBeCancelled = serverTask.State == ServerTaskState.Cancelling ||
                                        serverTask.State == ServerTaskState.Executing
                                        && serverTask.ExecutionTimeExpiry != TimeSpan.Zero
                                        && clock.GetUtcTime().Subtract(serverTask.StartTime.Value) >= serverTask.ExecutionTimeExpiry;

            if (taskShouldBeCancelled)
            {
                task.Cancel();
            }
        }

        async Task ReAttemptCompleteTaskLogException(ServerTaskId serverTaskId, IRunningTask task, CancellationToken cancellationToken)
        {
            try
            {
                // A failure here is only logged; the next sweep takes this path again while the
                // task still reports FailedToComplete.
                await task.ReattemptCompleteTask(cancellationToken);
            }
            catch (Exception e)
            {
                logger.Warning(e, "Re-attempt of Task complete failed on {TaskId}", serverTaskId);
            }
        }

        public void Cancel(ServerTask task, string reason)
        {
            // Nothing happens if the task is not tracked by this runner.
            runningTaskLookup.TryGetValue(task.Id.ToServerTaskId(), out var running);
            running?.Cancel(reason);
        }

        private async Task<IReadOnlyList<ServerTask>> GetOwnedExecutingAndCancellingTasks(CancellationToken cancellationToken)
        {
            // Only tasks tracked in this process are checked; when none are tracked, no
            // transaction is opened.
            var taskIds = runningTaskLookup.Keys.Select(k => k.Value).ToArray();
            if (taskIds.Length == 0)
            {
                return [];
            }

            using var transaction = await store.BeginTransactionAsync("RelationalTaskRunner.GetOwnedExecutingAndCancellingTasks", cancellationToken, IsolationLevel.ReadCommitted);
            // Rows in a non-running state are dropped, so a task whose completion has already been
            // written is not checked again.
            return await transaction.Query<ServerTask>()
                .Where(t => taskIds.Contains(t.Id))
                .Where(t => ServerTaskStates.Running.Contains(t.State))
                .ToListAsync(cancellationToken);
        }
        #endregion

        public async ValueTask DisposeAsync()
        {
            // The source is cancelled before the loop is awaited, so the loop can see shutdown and
            // exit; only then is the source disposed.
            await shutdownSource.CancelAsync();
            if (cancelCheckTask != null)
            {
                await cancelCheckTask;
            }
            shutdownSource.Dispose();
        }
    }
}

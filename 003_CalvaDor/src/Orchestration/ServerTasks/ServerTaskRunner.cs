/*
 * Runs server tasks in this process and watches the ones it started. Execute builds a RunningTask
 * from the ServerTask's registered controller and arguments, adds it to the running-task lookup
 * under its id, and starts a thread-pool worker that dispatches it through the running-task runner
 * and then completes it. The first Execute call also starts a background loop that, until
 * DisposeAsync signals the shutdown source, reads this server's executing and cancelling tasks
 * from the store, cancels those marked Cancelling or past their execution expiry, and retries
 * completion of those whose earlier completion failed. The lookup is the state that Execute, the
 * workers and the loop share.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core;
using Octopus.Core.Infrastructure;
using Octopus.Core.Infrastructure.Correlation;
using Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Tasks;
using Octopus.Diagnostics;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.Extensibility.Extensions.Infrastructure;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.Orchestration.Logging;
using CalvaDor.Orchestration.ServerTasks.FeatureToggles;
using CalvaDor.Orchestration.ServerTasks.TaskNaming;
using CalvaDor.Orchestration.Targets.Tasks;
using CalvaDor.Orchestration.TaskQueue;
using Octopus.Shared;
using Octopus.Shared.Util;
using Octopus.Time;
using Octopus.TinyTypes;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks
{
    public class ServerTaskRunner : IServerTaskRunner, IAsyncDisposable
    {
        /// <summary>
        /// Used by the shorter constructor; the longer one lets the caller pick another pause
        /// between polling passes.
        /// </summary>
        static readonly TimeSpan DefaultIntervalBetweenCancellationChecks = TimeSpan.FromSeconds(4);
        readonly IClock clock;
        readonly IRawRelationalStore store;
        /// <summary>
        /// Owned by this runner; only DisposeAsync cancels and disposes it, which ends the polling
        /// loop.
        /// </summary>
        readonly CancellationTokenSource shutdownSource = new();
        readonly TimeSpan intervalBetweenCancellationChecks;
        readonly IBlockingThreadCoordinator blockingThreadCoordinator;
        readonly IServerTaskRegistrations serverTaskRegistrations;
        readonly ILogger logger;
        readonly ITaskLogFactory taskLogFactory;
        readonly IRunningTaskLookup runningTaskLookup;
        readonly IRunningTaskRunner runningTaskRunner;
        readonly ServerTaskSystemErrorLoggingFeatureToggle serverTaskSystemErrorLoggingFeatureToggle;
        readonly RunningServerTaskMetricsProducer runningServerTaskMetricsProducer;

        /// <summary>
        /// Stays null until the first Execute starts the polling loop; DisposeAsync awaits it if
        /// set.
        /// </summary>
        Task? cancelCheckTask;

        public ServerTaskRunner(IRawRelationalStore store,
                                IBlockingThreadCoordinator blockingThreadCoordinator,
                                IServerTaskRegistrations serverTaskRegistrations,
                                ILogger logger,
                                ITaskLogFactory taskLogFactory,
                                IClock clock,
                                IRunningTaskLookup runningTaskLookup,
                                IRunningTaskRunner runningTaskRunner,
                                ServerTaskSystemErrorLoggingFeatureToggle serverTaskSystemErrorLoggingFeatureToggle,
                                RunningServerTaskMetricsProducer runningServerTaskMetricsProducer)
            : this(store, blockingThreadCoordinator, serverTaskRegistrations, DefaultIntervalBetweenCancellationChecks, logger, taskLogFactory, clock,
                   runningTaskLookup, runningTaskRunner, serverTaskSystemErrorLoggingFeatureToggle, runningServerTaskMetricsProducer)
        {
        }

        public ServerTaskRunner(IRawRelationalStore store,
                                IBlockingThreadCoordinator blockingThreadCoordinator,
                                IServerTaskRegistrations serverTaskRegistrations,
                                TimeSpan intervalBetweenCancellationChecks,
                                ILogger logger,
                                ITaskLogFactory taskLogFactory,
                                IClock clock,
                                IRunningTaskLookup runningTaskLookup,
                                IRunningTaskRunner runningTaskRunner,
                                ServerTaskSystemErrorLoggingFeatureToggle serverTaskSystemErrorLoggingFeatureToggle,
                                RunningServerTaskMetricsProducer runningServerTaskMetricsProducer)
        {
            this.store = store;
            this.blockingThreadCoordinator = blockingThreadCoordinator;
            this.serverTaskRegistrations = serverTaskRegistrations;
            // Only the TaskQueueLogger wrapper is kept; the logger passed in is not stored
            // directly.
            this.logger = new TaskQueueLogger(logger);
            this.taskLogFactory = taskLogFactory;
            this.clock = clock;
            this.runningTaskLookup = runningTaskLookup;
            this.serverTaskSystemErrorLoggingFeatureToggle = serverTaskSystemErrorLoggingFeatureToggle;
            this.intervalBetweenCancellationChecks = intervalBetweenCancellationChecks;
            this.runningTaskRunner = runningTaskRunner;
            this.serverTaskSystemErrorLoggingFeatureToggle = serverTaskSystemErrorLoggingFeatureToggle;
            this.runningServerTaskMetricsProducer = runningServerTaskMetricsProducer;
        }

        public async Task Execute(ServerTask task, bool waitForCompletion, CancellationToken cancellationToken)
        {
            using var activity = ActivitySources.TaskQueue.StartActivity("ServerTaskRunner.Execute");
            
            // The loop starts lazily, so a runner that never executes a task never polls the
            // store.
            if (cancelCheckTask == null)
            {
                cancelCheckTask = RunCancellationCheck();
            }

            // These tasks return before reaching the lookup, so the polling loop can never cancel
            // or complete them, although the loop is still started above.
            if (task.ExecutionPipeline == ExecutionPipeline.V2Resilient)
            {
                Log.Information("Task {Task} is being run on ExecutionsV2 pipeline, and is not processed by the relational task runner.", task.Id);
                return;
            }
            
            var (controller, arguments) = serverTaskRegistrations.GetControllerAndArgumentsForTask(task);
            var taskId = task.Id.ToServerTaskId();
            var correlationId = task.GetCorrelationId();
            var taskLog = taskLogFactory.Create(correlationId);
            var taskName = TaskName.From(task);
            var running = new RunningTask(taskId, task.SpaceId, taskLog, task.Description, task.AdditionalDescription, controller, arguments, taskName);

            await ExecuteRunningTask(running, waitForCompletion, cancellationToken);
        }

        async Task ExecuteRunningTask(IRunningTask running, bool waitForCompletion, CancellationToken cancellationToken)
        {
            var serverTaskId = running.TaskId.ToServerTaskId();
            // A second Execute for an id that is still in the lookup throws here, before Start
            // runs, so the task already running is left alone.
            if (!runningTaskLookup.TryAdd(serverTaskId, running))
                throw new InvalidOperationException($"The task '{running.TaskId}' appears to have been attempted to start twice - a new call to Execute was made while the task was already executing.");

            // The caller's token cancels the running task only when the caller waits; the
            // registration is disposed when this method returns, which in that case is after the
            // worker ends.
            await using var reg = waitForCompletion ? cancellationToken.Register(running.Cancel) : (CancellationTokenRegistration?)null;

            Task task;
            try
            {
                running.Start();
                // The caller's token reaches the worker but is used there only for completion;
                // dispatch runs on the task's own token, which Cancel trips.
                task = Task.Run(async () => await WorkerTask(running, cancellationToken));
            }
            catch
            {
                // If Start or scheduling throws, the entry is removed so the same id can be
                // executed again later.
                runningTaskLookup.TryRemove(serverTaskId, out _);
                throw;
            }

            // Without waiting, this returns as soon as the worker is scheduled.
            if (waitForCompletion)
                await task;
        }

        async Task RunCancellationCheck()
        {
            // Detaches the long-lived loop from the activity of the Execute call that started it,
            // so each pass's activity is a root rather than a child of one task's trace.
            Activity.Current = null;
            while (!shutdownSource.IsCancellationRequested)
            {
                try
                {
                    await CheckForCancellationOrPause(shutdownSource.Token);
                    await blockingThreadCoordinator.Pause(nameof(BlockingThreadTypes.ServerTaskCancellation), intervalBetweenCancellationChecks, shutdownSource.Token);
                }
                catch (OperationCanceledException) when (shutdownSource.IsCancellationRequested)
                {
                    // Only a cancellation caused by shutdown ends the loop; any other cancellation
                    // falls through to the general handler below.
                    break;
                }
                catch (Exception e)
                {
                    // Other errors, such as a failed store read, are logged and polling continues.
                    logger.Error(e, "An error occurred when checking for canceled tasks");
                }
            }
        }

        async Task CheckForCancellationOrPause(CancellationToken cancellationToken)
        {
            using var activity = ActivitySources.Default.StartActivity("ServerTaskRunner.CheckForCancellationOrPause");
            
            var tasksToCheck = await GetOwnedExecutingAndCancellingTasks(cancellationToken);
            foreach (var task in tasksToCheck)
            {
                try
                {
                    // Each task is checked in its own try, so one failure does not skip the rest
                    // of the list.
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
            // Store rows owned by this server but not in this process's lookup, or without a start
            // time, are ignored.
            runningTaskLookup.TryGetValue((serverTask.Id).ToServerTaskId(), out var runningTask);
            if (runningTask != null && serverTask.StartTime != null)
            {
                // If completing the task failed earlier, re-attempt the completion here.
                if (runningTask.FailedToComplete)
                {
                    // Returning here means a task whose completion is being retried is not also
                    // cancelled or timed out on this pass.
                    await ReAttemptCompleteTaskLogException(runningTask, cancellationToken);
                    return;
                }
                
                // A zero expiry means no limit, and only Executing tasks time out; with StartTime
                // T and an expiry of 30 minutes, the clock at T+29m59s gives false and at T+30m
                // gives true.
                var timedOut = serverTask.State == ServerTaskState.Executing && serverTask.ExecutionTimeExpiry != TimeSpan.Zero &&
                               clock.GetUtcTime().Subtract(serverTask.StartTime.Value) >= serverTask.ExecutionTimeExpiry;
                // Cancel is called on every pass for as long as the stored state stays Cancelling
                // or the timeout condition holds.
                if (serverTask.State == ServerTaskState.Cancelling || timedOut) 
                    runningTask.Cancel();
            }
        }

        async Task ReAttemptCompleteTaskLogException(IRunningTask task, CancellationToken cancellationToken)
        {
            try
            {
                await runningTaskRunner.Complete(task, cancellationToken);
                // The task is marked only after Complete succeeds, and the log is finished only
                // after that.
                task.ReattemptComplete();
                FinishLog(task);
            }
            catch (Exception ex)
            {
                // When Complete throws, ReattemptComplete is not reached, so this code leaves the
                // task's failed-to-complete state as it was, and the next pass can try again.
                logger.Warning(ex, "Re-attempt of Task complete failed on {TaskId}", task.TaskId);
            }
        }

        async Task<IReadOnlyList<ServerTask>> GetOwnedExecutingAndCancellingTasks(CancellationToken cancellationToken)
        {
            // The transaction's name only labels it, built from the class and method names.
            using var transaction = await store.BeginTransactionAsync($"{nameof(ServerTaskRunner)}.{nameof(GetOwnedExecutingAndCancellingTasks)}", cancellationToken);

            // Only the four columns the checks use are loaded, filtered by this server's owner
            // identity; the states are matched in lower case, so Executing becomes "executing" and
            // Cancelling becomes "cancelling".
            var tasks = await transaction.List<ServerTask>("Select S.Id, S.State, S.StartTime, S.ExecutionTimeExpiry from ServerTasks S WHERE S.OwnerId = @myOwnerId AND S.State IN @states",
                new
                {
                    myOwnerId = ServerTaskRunnerServerIdentity.Identity.Value,
                    states = new Collection<string>(new[] { ServerTaskState.Executing.ToString().ToLower(), ServerTaskState.Cancelling.ToString().ToLower() })
                }, cancellationToken: cancellationToken);

            return tasks.ToList();
        }

        async Task WorkerTask(IRunningTask task, CancellationToken cancellationToken)
        {
            var parent = Activity.Current;
            Activity.Current = null;        //Clears the current activity.  If we don't do this, the current activity is infinitely made the parent of new activities
            using var activity = ActivitySources.RunningTask.StartActivity($"Run Task: {task.Name}");
            
            activity?
                .SetTag("octopus.task.id", task.TaskId)
                .SetTag("octopus.task.space_id", task.SpaceId)
                .SetTag("octopus.task.type", task.RootTaskControllerType.Name)
                .SetTag("octopus.task.name", task.Name);
            
            // Links in both directions instead of parenting, so the task's trace is its own root
            // yet can be reached from the trace that started it.
            if (parent is not null && activity is not null)
            {
                activity.AddLink(new ActivityLink(parent.Context));
                parent.AddLink(new ActivityLink(activity.Context));
            }

            try
            {
                var fullTaskDescription = task.FullDescription;
                task.TaskLog.Info(fullTaskDescription);

                // A new GUID is appended to the task id, so each dispatch gets a distinct
                // correlation id even when the same task runs again.
                var correlationId = TinyType<string>.Create<CorrelationId>($"{task.TaskId}-{Guid.NewGuid()}");
                activity?.SetTag("octopus.task.correlation_id", correlationId.Value);
                
                try
                {
                    // The gauge is decremented in the finally below only after completion, so it
                    // counts tasks from dispatch until completion, whether dispatch succeeds or
                    // fails.
                    runningServerTaskMetricsProducer.Increment();
                    await runningTaskRunner.Dispatch(task, correlationId, task.CancellationToken);
                }
                catch (Exception ex)
                {
                    // The exception is kept on the task before logging, so it is available to
                    // completion.
                    task.FinalException = ex;
                    // System logging happens only when LogTaskException returns true, the toggle
                    // is on, and the unpacked exception is neither of the two failure types named
                    // below.
                    if (TaskFinalizationSubController.LogTaskException(KnownExecutionError.Create(ex), task.TaskLog))
                    {
                        // Unpacking lets the type check and the server log see the inner exception
                        // rather than its containers.
                        var unpackedException = ex.UnpackFromContainers();
                        if (serverTaskSystemErrorLoggingFeatureToggle.IsEnabled && unpackedException is not (ActivityFailedException or ControlledFailureException))
                        {
                            logger.Error(unpackedException, "System exception while running task. {TaskId} - {TaskDescription} - {CorrelationId}", task.TaskId, fullTaskDescription, correlationId.Value);
                        } 
                    }
                }
                finally
                {
                    // Completion runs after both success and failure; CompleteTask handles its own
                    // exceptions.
                    await CompleteTask(task, cancellationToken);
                    runningServerTaskMetricsProducer.Decrement();
                }
            }
            catch (Exception ex)
            {
                // Anything else that escapes, such as a failure writing the description or from
                // the finally block, goes to the task log instead of faulting the worker.
                task.TaskLog.Fatal(ex, "Exception disposing lifetime scope");
            }
        }

        async Task CompleteTask(IRunningTask task, CancellationToken cancellationToken)
        {
            try
            {
                // The log is finished before the runner's Complete, so a failed completion leaves
                // the log already finished.
                FinishLog(task);

                await runningTaskRunner.Complete(task, cancellationToken);
                task.Complete();
            }
            catch (Exception ex)
            {
                // The flag is what the polling loop checks before retrying through
                // ReAttemptCompleteTaskLogException.
                task.MarkAsFailedToComplete();
                logger.Warning(ex, "Failed to complete task.");
            }
        }

        void FinishLog(IRunningTask task)
        {
            // Only finish the log if the task is not paused or is cancelled.
            if (!task.IsPaused() || task.CancellationToken.IsCancellationRequested)
            {
                // A task that is paused and not cancelled keeps its log open.
                taskLogFactory.Finish(task.TaskLog);
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Cancelling first wakes the loop's pause and ends its while condition. The loop is
            // awaited before the source is disposed, so the loop never touches a disposed source.
            await shutdownSource.CancelAsync();
            if (cancelCheckTask != null)
            {
                await cancelCheckTask;
            }
            shutdownSource.Dispose();
        }
    }
}

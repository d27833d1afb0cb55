/*
 * Runs a background polling loop that takes queued server tasks from the database and executes
 * them on the current cluster node, and on shutdown cancels and then waits for that node's
 * executing tasks. Start launches PollForMoreWorkOnBackgroundThread. That method asks the cluster
 * service to deal with running tasks and stale worker leases, resolves the current node with
 * retries, and resumes at most one Resuming task. It then calls PollForWork repeatedly until the
 * shared cancellation source is cancelled. Each poll asks the limiter which task ids this node may
 * fairly run, selects and locks one eligible row in TryPopTask, and hands it to RunTask. The run
 * state is read and written under a single lock and reported through OnRunStateChanged, and Stop
 * cancels the source and blocks until the loop has ended.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using Octopus.Diagnostics;
using Octopus.Diagnostics.OpenTelemetry;
using Octopus.FeatureToggles;
using CalvaDor.Orchestration.Logging;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Infrastructure;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Features;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Persistence.Database.EntityFramework;
using Octopus.Core.Persistence.Database.Functions.Relational.Queryable;
using Octopus.Core.Properties;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using Octopus.Core.Tasks;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.Orchestration.PipelineSelector;
using Polly;
using Polly.Retry;
using Octopus.Shared.Util;
using Serilog;
using Octopus.Core.ExecutionsV2;

namespace CalvaDor.Orchestration.TaskQueue
{
    public partial class TaskQueue : ITaskQueue
    {
        /// <summary>
        /// Values exposed through CurrentRunState. The loop moves between Starting, LookingForWork,
        /// ExecutingWork and Paused. Stop sets Stopping and then Stopped, and an error during
        /// startup sets Failed.
        /// </summary>
        public enum RunState
        {
            Stopped,
            Starting,
            Paused,
            LookingForWork,
            ExecutingWork,
            Stopping,
            Failed
        }

        /// <summary>
        /// Outcome of one TryToDoWork pass. PollForWork uses it to choose between polling again at
        /// once, the normal poll wait, or the error back-off.
        /// </summary>
        enum WorkResult
        {
            ExecutedWork,
            DidNotExecuteWork,
            Error
        }

        /// <summary>
        /// Result of one WaitForTasksToFinish check. Only Retry makes the retry pipeline run the
        /// check again.
        /// </summary>
        enum WaitForTasksToFinishResult
        {
            Retry,
            TimedOut,
            Done
        }

        /// <summary>
        /// Pairs a candidate task with its rolled-up precondition result. The selection filter and
        /// the later fail, time-out or execute decision in TryPopTask then read the same single
        /// precondition run.
        /// </summary>
        class TaskSelectionOutcome
        {
            public TaskSelectionOutcome(ServerTask task, RolledUpTaskPreconditionResult taskPreconditionCheckResult)
            {
                Task = task;
                TaskPreconditionCheckResult = taskPreconditionCheckResult;
            }

            public ServerTask Task { get; }
            public RolledUpTaskPreconditionResult TaskPreconditionCheckResult { get; }
        }

        /// <summary>
        /// Carries a resumed task and its precondition outcome out of the unit-of-work delegate, so
        /// RunTask can be called after that delegate has returned.
        /// </summary>
        class TaskWithPreconditionExecutionOutcome
        {
            public TaskWithPreconditionExecutionOutcome(ServerTask task, TaskPreconditionExecutionOutcome executionOutcome)
            {
                Task = task;
                ExecutionOutcome = executionOutcome;
            }

            public ServerTask Task { get; }
            public TaskPreconditionExecutionOutcome ExecutionOutcome { get; }
        }

        /// <summary>
        /// Guards runState, taskQueueTask and the start/stop checks on the shutdown source. The
        /// state-change callback is also invoked while this lock is held.
        /// </summary>
        readonly Lock locker = new();
        readonly ILogger logger;
        readonly IRawRelationalStore systemRelationalStore;
        readonly IServerTaskRunner serverTaskRunner;
        readonly IRunningTaskLookup runningTaskLookup;
        /// <summary>
        /// All timestamps, elapsed-time measurements and Polly retry delays in this class use this
        /// provider.
        /// </summary>
        readonly TimeProvider timeProvider;
        readonly IBlockingThreadCoordinator blockingThreadCoordinator;
        /// <summary>
        /// Decides on each poll which tasks this node may fairly take. It also supplies the pause
        /// lengths used between polls and after errors.
        /// </summary>
        readonly ITaskQueueLimiter taskQueueLimiter;
        readonly IOctopusClusterService clusterService;
        readonly IRawEventStore eventStore;
        readonly ISystemScopedUnitOfWorkExecutorProvider unitOfWorkExecutorProvider;
        /// <summary>
        /// The polling loop started by Start. Stop takes it, clears it and then waits for it.
        /// </summary>
        Task? taskQueueTask;
        /// <summary>
        /// Cancelled once by Stop. After that Start returns without doing anything, and the polling
        /// loop exits at its next check.
        /// </summary>
        readonly CancellationTokenSource shutdownCancellationTokenSource = new();

        /// <summary>
        /// When enabled, tasks on the V2Resilient pipeline are left out of both the shutdown
        /// cancellation and the shutdown wait.
        /// </summary>
        readonly ResilientExecutionsFeatureToggle resilientExecutionsFeatureToggle;

        RunState runState;
        /// <summary>
        /// Every get and set takes the lock. The setter raises OnRunStateChanged inside the lock,
        /// so a handler that blocks holds up every other reader and writer of the state.
        /// </summary>
        public RunState CurrentRunState
        {
            get
            {
                lock (locker)
                {
                    return runState;
                }
            }
            set
            {
                lock (locker)
                {
                    runState = value;
                    OnRunStateChanged?.Invoke(value);
                }
            }
        }

        /// <summary>
        /// Optional callback. It receives every assignment to CurrentRunState, including
        /// assignments that repeat the current value.
        /// </summary>
        public Action<RunState>? OnRunStateChanged { get; set; }

        public TaskQueue(ILogger logger,
                         IRawRelationalStore systemRelationalStore,
                         IServerTaskRunner serverTaskRunner,
                         IRunningTaskLookup runningTaskLookup,
                         TimeProvider timeProvider,
                         IBlockingThreadCoordinator blockingThreadCoordinator,
                         ITaskQueueLimiter taskQueueLimiter,
                         IOctopusClusterService clusterService,
                         IRawEventStore eventStore,
                         ISystemScopedUnitOfWorkExecutorProvider unitOfWorkExecutorProvider,
                         ResilientExecutionsFeatureToggle resilientExecutionsFeatureToggle)
        {
            // The incoming logger is wrapped in a TaskQueueLogger, so all logging in this class
            // goes through that wrapper.
            this.logger = new TaskQueueLogger(logger);
            this.systemRelationalStore = systemRelationalStore;
            this.serverTaskRunner = serverTaskRunner;
            this.runningTaskLookup = runningTaskLookup;
            this.timeProvider = timeProvider;
            this.blockingThreadCoordinator = blockingThreadCoordinator;
            this.taskQueueLimiter = taskQueueLimiter;
            this.clusterService = clusterService;
            this.eventStore = eventStore;
            this.unitOfWorkExecutorProvider = unitOfWorkExecutorProvider;
            this.resilientExecutionsFeatureToggle = resilientExecutionsFeatureToggle;
        }

        public void Start()
        {
            // Taking the lock keeps Start from interleaving with Stop. Once Stop has cancelled the
            // source, calling Start has no effect.
            lock (locker)
            {
                if (shutdownCancellationTokenSource.IsCancellationRequested)
                    return;

                using var activity = ActivitySources.Startup.StartActivity("TaskQueue.Start");
                CurrentRunState = RunState.Starting;
                // The returned task is stored without being awaited. The async method runs
                // synchronously up to its first await that does not complete at once, so that part
                // runs while the lock is held.
                taskQueueTask = PollForMoreWorkOnBackgroundThread(shutdownCancellationTokenSource.Token);
            }
        }

        /// <summary>
        /// Runs the startup sequence and then the polling loop. Any exception during startup sets
        /// Failed and ends the method, so nothing is polled until the process restarts. Exceptions
        /// from PollForWork propagate unless they are ignorable at shutdown and shutdown has been
        /// requested.
        /// </summary>
        async Task PollForMoreWorkOnBackgroundThread(CancellationToken cancellationToken)
        {
            // We create a new root activity so we don't pin a single trace/span forever, and instead create traces/spans that are organised in a cluster and then execution view
            Activity.Current = null;

            // Assigned only inside the try. The catch returns, so the loop below always sees a
            // resolved node.
            CalvaDorNode thisNode;
            using (ActivitySources.TaskQueue.StartActivity("TaskQueue Start"))
            {
                try
                {
                    // These cluster-service calls finish before the node is resolved and before
                    // any task is resumed or popped.
                    await clusterService.FailRunningTasksForThisNode(cancellationToken);
                    await clusterService.FailRunningTasksForOfflineOrMissingNodes(cancellationToken);
                    // Remove any worker leases left behind by nodes that have died.
                    await clusterService.RemoveStaleWorkerLeases(cancellationToken);

                    // Retries GetCurrentNode only on TaskQueueException, which it throws when the
                    // cluster service returns null. There are up to 5 retries, one second apart,
                    // so 6 attempts in all. Other exceptions, and the last failed attempt, reach
                    // the catch below and mark the queue Failed.
                    thisNode = await new ResiliencePipelineBuilder<CalvaDorNode> { TimeProvider = timeProvider }
                                                                .AddRetry(new()
                                                                {
                                                                    ShouldHandle = new PredicateBuilder<CalvaDorNode>()
                                                                        .Handle<TaskQueueException>(),
                                                                    MaxRetryAttempts = 5,
                                                                    Delay = TimeSpan.FromSeconds(1),
                                                                    OnRetry = args =>
                                                                              {
                                                                                  logger.Warning(args.Outcome.Exception,
                                                                                                 "Failed to get current node from the cluster service. Trying again. Retry attempt {Attempt}",
                                                                                                 args.AttemptNumber + 1);
                                                                                  return ValueTask.CompletedTask;
                                                                              }
                                                                }).Build()
                                                                .ExecuteAsync(async ct => await GetCurrentNode(ct),
                                                                              cancellationToken);

                    // At most one Resuming task is run here, and it runs to completion before the
                    // polling loop starts.
                    await ResumePostRestartTasks(thisNode, cancellationToken);

                    // The limit is fetched only for the log line below. Whether a task is admitted
                    // is decided by taskQueueLimiter on each poll.
                    var maxTasks = await clusterService.GetCurrentNodeMaxTaskLimit(null, cancellationToken);
                    logger.Verbose(
                                   "{Node} is polling the task queue for {TaskCount} tasks to execute.{Maintenance:l}",
                                   thisNode.Id,
                                   maxTasks,
                                   thisNode.IsInMaintenanceMode ? " (maintenance mode)" : string.Empty
                                  );
                }
                catch (Exception ex)
                {
                    logger.Fatal(ex, "An error occurred starting the Task Queue. Tasks will not be processed until the server is restarted.");
                    CurrentRunState = RunState.Failed;
                    return;
                }
            }

            try
            {
                // Each time through the loop, null out the current activity so we start a new trace/span for each polling loop
                while (!shutdownCancellationTokenSource.IsCancellationRequested)
                {
                    Activity.Current = null;
                    await PollForWork(thisNode, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed only when it is ignorable at shutdown and shutdown
                // was requested. Anything else escapes and faults taskQueueTask.
                if (!(ShouldIgnoreExceptionDuringShutdown(ex) && shutdownCancellationTokenSource.IsCancellationRequested))
                    throw;
            }
            // Reached when the loop ends after shutdown, or after an exception that was ignored
            // during shutdown.
            logger.Verbose("{Node} has finished polling the task queue.", thisNode.Id);
        }

        /// <summary>
        /// Turns a null node into TaskQueueException, so the retry pipeline in the startup sequence
        /// treats it as retryable.
        /// </summary>
        async Task<CalvaDorNode> GetCurrentNode(CancellationToken cancellationToken)
        {
            var currentNode = await clusterService.GetCurrentNode(cancellationToken);
            if (currentNode == null)
            {
                throw new TaskQueueException("Failed to retrieve the current node from the cluster service.");
            }
            return currentNode;
        }

        async Task PollForWork(CalvaDorNode thisNode, CancellationToken cancellationToken)
        {
            var result = await TryToDoWork(thisNode, cancellationToken);
            // Only ExecutedWork loops straight back. Error sets Paused and waits for the limiter's
            // error back-off. DidNotExecuteWork, and any other value, sets Paused and waits for
            // the normal poll interval.
            switch (result)
            {
                case WorkResult.Error:
                    CurrentRunState = RunState.Paused;
                    await blockingThreadCoordinator.Pause("ServerTaskQueue", taskQueueLimiter.ErrorBackOffTimeSpan(), cancellationToken);
                    break;
                case WorkResult.ExecutedWork:
                    // No waiting when we just executed work, try again immediately.
                    break;
                default:
                    CurrentRunState = RunState.Paused;
                    await blockingThreadCoordinator.Pause("ServerTaskQueue", taskQueueLimiter.NextPollWaitTimeSpan(), cancellationToken);
                    break;
            }
        }

        async Task<WorkResult> TryToDoWork(CalvaDorNode thisNode, CancellationToken cancellationToken)
        {
            CurrentRunState = RunState.LookingForWork;
            using var activity = ActivitySources.TaskQueue.StartActivity("TaskQueue.TryToDoWork");

            try
            {
                // The limiter returns a fairness verdict plus the task ids this node may take. The
                // ids are used only when the verdict is TasksCanBeExecuted.
                var (fairness, fairTasksToExecute) = await taskQueueLimiter.GetTasksThisNodeCanFairlyExecute(cancellationToken);

                activity?.AddTag("task_queue.fairness", fairness.ToString());
                switch (fairness)
                {
                    case FairnessAnswer.NodeTooBusy:
                        logger.Verbose("A new task was not popped because this node ({Node}) is at its capacity.", thisNode.Id);
                        return WorkResult.DidNotExecuteWork;

                    case FairnessAnswer.ClusterLimitedByLicense:
                        logger.Verbose("A new task was not popped because the cluster is already at capacity according to its license.");
                        return WorkResult.DidNotExecuteWork;

                    case FairnessAnswer.BackOff:
                        logger.Verbose("A new task was not popped because nodes other than {Node} should take up more tasks.", thisNode.Id);
                        return WorkResult.DidNotExecuteWork;

                    case FairnessAnswer.TasksCanBeExecuted:
                        // An empty id list under TasksCanBeExecuted counts as no work, so the loop
                        // pauses instead of polling again at once.
                        if (!fairTasksToExecute.Any())
                            return WorkResult.DidNotExecuteWork;

                        // At most one task is popped per pass. Null means no candidate passed
                        // selection, or the selected task was failed or timed out instead of
                        // started.
                        var popped = await TryPopTask(thisNode, fairTasksToExecute, cancellationToken);
                        if (popped == null)
                            return WorkResult.DidNotExecuteWork;

                        // The task runs to completion inside the polling loop, so this node polls
                        // again only after it returns. A runner exception is rethrown by RunTask
                        // and caught below as Error.
                        await RunTask(popped, cancellationToken);
                        return WorkResult.ExecutedWork;
                    default:
                        return WorkResult.DidNotExecuteWork;
                }
            }
            catch (Exception ex) when (!ShouldIgnoreExceptionDuringShutdown(ex) || !cancellationToken.IsCancellationRequested)
            {
                // This has to be a catch-all for any errors that may happen during the outer loop.
                // If the queue task errors out, it'll never get restarted and we'll need to restart the server
                // to do work in the future.

                logger.Error(ex, "An unexpected error occurred while attempting to retrieve and execute a task. {Message}", ex.Message);
                // The filter lets an exception propagate only when it is ignorable at shutdown and
                // the token is cancelled. Every other exception becomes Error, which triggers the
                // back-off pause instead of ending the loop.
                return WorkResult.Error;
            }
        }

        /// <summary>
        /// Returns true for any OperationCanceledException, including subclasses such as
        /// TaskCanceledException. It also returns true for a SqlException whose Class is above 10:
        /// Class 16 gives true, Class 10 gives false. Everything else gives false.
        /// </summary>
        static bool ShouldIgnoreExceptionDuringShutdown(Exception ex)
        {
            // This should act as a collection of exceptions that we don't care about when the server shuts down
            if (ex is OperationCanceledException)
                return true;
            if (ex is SqlException sqlex)
            {
                // https://learn.microsoft.com/en-us/sql/relational-databases/errors-events/database-engine-events-and-errors
                // Class 11-16 is a normal range indicating the user has made an error
                // Class 17-25 is an error in the DB outside the control of the user
                if (sqlex.Class > 10)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Changes only the in-memory entity, adding a fixed prefix and the current time. The
        /// caller persists the change through UpdateServerTask.
        /// </summary>
        void FailTask(ServerTask task, string message)
        {
            task.Fail("This task could not start: " + message, timeProvider.GetUtcNow());
        }

        /// <summary>
        /// Uses the exception's PrettyPrint text as the failure message.
        /// </summary>
        void FailTask(ServerTask task, Exception exception)
        {
            FailTask(task, exception.PrettyPrint());
        }

        /// <summary>
        /// Re-reads the task by id in its own unit of work, under row and update locks, and marks
        /// it failed. Any error, including a missing row, is logged and swallowed, so RunTask can
        /// still rethrow the original exception.
        /// </summary>
        async Task FailExecutingTask(string taskId, Exception exception, CancellationToken cancellationToken)
        {
            try
            {
                await unitOfWorkExecutorProvider.GetExecutor()
                                   .Execute<IOctopusDbContextProvider>(
                                                                       async (dbContextProvider, token) =>
                                                                       {
                                                                           var dbContext = await dbContextProvider.GetAsync(token);
                                                                           var task = await dbContext.Set<ServerTask>()
                                                                                                     .WithTableHints(TableHint.RowLock,
                                                                                                                     TableHint.UpdLock)
                                                                                                     .Where(x => x.Id == taskId)
                                                                                                     .FirstOrDefaultAsync(token);
                                                                           if (task == null)
                                                                               throw new EntityNotFoundException("Failed to load Server Task " + taskId);

                                                                           FailTask(task, exception);

                                                                           UpdateServerTask(dbContext, task);
                                                                       },
                                                                       cancellationToken,
                                                                       "TaskQueue.FailExecutingTask"
                                                                      );
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Could not move task to failed: {Message}", ex.Message);
            }
        }

        /// <summary>
        /// Picks only the oldest Resuming task assigned to this node, by QueueTime, under row and
        /// update locks. So at most one task is resumed per startup.
        /// </summary>
        async Task ResumePostRestartTasks(CalvaDorNode thisNode, CancellationToken cancellationToken)
        {
            var taskWithPreconditionExecutionOutcome = await unitOfWorkExecutorProvider.GetExecutor()
                                               .Execute<IOctopusQueryExecutor, ITaskPreconditionExecutor, TaskWithPreconditionExecutionOutcome?>(
                                                    async (queryExecutor, preconditionExecutor, ct) =>
                                                    {
                                                        var dbContext = queryExecutor.DbContext;

                                                        var task = await dbContext.Set<ServerTask>()
                                                                      .WithTableHints(TableHint.RowLock, TableHint.UpdLock)
                                                                      .Where(t => t.ServerNodeId == thisNode.Id && t.State == ServerTaskState.Resuming)
                                                                      .OrderBy(t => t.QueueTime)
                                                                      .FirstOrDefaultAsync(ct);
                                                        if (task == null)
                                                            return null;

                                                        // Requeues the task with its own QueueTime, so it
                                                        // keeps its original queue time before it is started
                                                        // again.
                                                        task.Requeue(task.QueueTime);
                                                        // Passes the pipeline already stored on the task, or
                                                        // V1 when none is stored, instead of running
                                                        // pipeline selection again.
                                                        task.StartExecuting(Octopus.Core.Properties.OctopusApplication.InformationalVersion, timeProvider.GetUtcNow(), task.ExecutionPipeline ?? ExecutionPipeline.V1);

                                                        // Preconditions are checked inside the same unit of
                                                        // work as the requeue and restart.
                                                        var preconditionCheckResult = await preconditionExecutor.Execute(task, ct);

                                                        return new TaskWithPreconditionExecutionOutcome(task, preconditionCheckResult.ExecutionOutcome);
                                                    },
                                                    cancellationToken,
                                                    "TaskQueue.ResumePostRestartTasks");

            // Only a RunNow outcome runs the task. Any other outcome, or no Resuming task at all,
            // skips RunTask.
            if (taskWithPreconditionExecutionOutcome?.ExecutionOutcome == TaskPreconditionExecutionOutcome.RunNow)
                await RunTask(taskWithPreconditionExecutionOutcome.Task, cancellationToken);
        }

        /// <summary>
        /// Collects the concurrency tags of deployment executions in TentacleExecutionPending or
        /// ExecutionPending. ReadPast skips rows other transactions have locked, so their tags are
        /// not counted. TryPopTask uses the list to hold back queued tasks that share a tag.
        /// </summary>
        async Task<List<string>> GetActiveConcurrencyTags(OctopusDbContext dbContext, CancellationToken cancellationToken)
        {
            using var _ = ActivitySources.TaskQueue.StartActivity();

            return await dbContext.Set<DeploymentsExecutionsState>()
                                  .Where(x => x.State == DeploymentExecutionState.TentacleExecutionPending
                                              || x.State == DeploymentExecutionState.ExecutionPending)
                                  .Select(x => x.ConcurrencyTag!)
                                  .WithTableHints(TableHint.UpdLock, TableHint.ReadPast)
                                  .ToListAsync(cancellationToken);
        }

        /// <summary>
        /// Sets ExecutingWork and awaits the runner. On any exception it first tries to mark the
        /// task failed in the database, then rethrows so TryToDoWork reports Error.
        /// </summary>
        async Task RunTask(ServerTask task, CancellationToken cancellationToken)
        {
            try
            {
                CurrentRunState = RunState.ExecutingWork;
                await serverTaskRunner.Execute(task, cancellationToken);
            }
            catch (Exception ex)
            {
                await FailExecutingTask(task.Id, ex, cancellationToken);
                throw;
            }
        }

        async Task<ServerTask?> TryPopTask(CalvaDorNode thisNode, IReadOnlyList<string> tasksThisNodeCanFairlyExecute, CancellationToken cancellationToken)
        {
            // Returns the task only when it was moved to Executing. Selection, precondition checks
            // and the state change all happen inside one unit of work.
            using var activity = ActivitySources.TaskQueue.StartActivity("TryPopTask");
            logger.Verbose("Trying to pop a task for node {Node} from the set of tasks {TaskIds} this node can execute",
                           thisNode.Id, tasksThisNodeCanFairlyExecute);

            // Runs the precondition checks for one candidate through a separate executor call, not
            // through the popping unit of work's query executor.
            async ValueTask<TaskSelectionOutcome?> ToSelectedTaskOutcome(ServerTask t, CancellationToken ct)
            {
                var taskPreconditionCheckResult = await ExecutePreconditionChecksInChildLifetimeScope(t, ct);
                return new TaskSelectionOutcome(t, taskPreconditionCheckResult);
            }

            // Rejects a candidate that is blocked by currently executing tasks, or whose
            // precondition outcome is Fail. A rejected candidate is only skipped here and its row
            // is left unchanged.
            async ValueTask<bool> TaskFilter(TaskSelectionOutcome? t, CancellationToken ct)
            {
                return !await IsTaskBlockedByCurrentlyExecutingTasks(t!.Task, ct) &&
                    t.TaskPreconditionCheckResult.ExecutionOutcome != TaskPreconditionExecutionOutcome.Fail;
            }

            var result = await unitOfWorkExecutorProvider.GetExecutor().Execute<IOctopusQueryExecutor, ServerTask?>(
                async (queryExecutor, innerCt) =>
                {
                    var dbContext = queryExecutor.DbContext;

                    // A missing configuration row counts as enabled, because the pattern matches
                    // only a non-null row whose IsBuiltInWorkerEnabled is false.
                    var featuresConfiguration = await dbContext.Set<FeaturesConfiguration>().FindAsync(new object?[] { FeaturesConfiguration.SingletonId }, cancellationToken: innerCt);
                    var builtInWorkerDisabled = featuresConfiguration is { IsBuiltInWorkerEnabled: false };

                    var concurrencyTags = await GetActiveConcurrencyTags(dbContext, innerCt);
                    // Snapshot of the current time. Tasks queued for a later time are excluded.
                    var queueTime = timeProvider.GetUtcNow();

                    // Query with smaller batches to avoid 'OR' conditions exploding on set size
                    // https://learn.microsoft.com/en-us/sql/relational-databases/query-processing-architecture-guide

                    var batches = tasksThisNodeCanFairlyExecute.BatchWithBlockSize(10);

                    // Holds the selected candidate across batches. It stays null when no batch
                    // yields a task that passes TaskFilter.
                    TaskSelectionOutcome? taskToExecute = null;
                    foreach (var potentialTaskIds in batches)
                    {
                        // Both queries stay IQueryable, so they are composed into the task query
                        // below as sub-queries rather than run on their own.
                        var pendingInterruptions = dbContext.Set<Interruption>().Where(i => i.Status == InterruptionStatus.Pending);
                        var spaceIdsWithRunningTaskQueue = dbContext.Set<Space>().Where(s => !s.TaskQueueStopped).Select(s => s.Id);

                        // UpdLock with ReadPast skips rows other transactions hold locks on and
                        // locks the rows this node reads. A row qualifies if it is Queued, has no
                        // pending interruption, is in this batch, is due, and has no space or a
                        // space whose queue is running. It must also share no tag with an active
                        // execution, and be unpinned or pinned to this node unless the built-in
                        // worker is disabled. Rows stream by Weight descending, then oldest first,
                        // and preconditions run one row at a time until one passes TaskFilter.
                        taskToExecute = await dbContext.Set<ServerTask>()
                                                       .WithTableHints(TableHint.UpdLock, TableHint.ReadPast)
                                                       .Where(st => st.State == ServerTaskState.Queued
                                                                    && !pendingInterruptions.Any(i => i.TaskId == st.Id)
                                                                    && potentialTaskIds.Contains(st.Id)
                                                                    && st.QueueTime <= queueTime
                                                                    && (st.SpaceId == null || spaceIdsWithRunningTaskQueue.Contains(st.SpaceId.Value))
                                                                    && (concurrencyTags.Count == 0 || st.ConcurrencyTag == null || !concurrencyTags.Contains(st.ConcurrencyTag))
                                                                    && (builtInWorkerDisabled || st.ServerNodeId == null || st.ServerNodeId == thisNode.Id))
                                                       .OrderByDescending(st => st.Weight)
                                                       .ThenBy(st => st.QueueTime)
                                                       .AsAsyncEnumerable(innerCt)
                                                       .Select(ToSelectedTaskOutcome)
                                                       .FirstOrDefaultAsync(TaskFilter, innerCt);

                        // The first batch that yields a task stops the search, so later batches
                        // are never queried.
                        if (taskToExecute != null)
                        {
                            logger.Verbose("Task selection outcome for {ServerTask} node {Node} is {TaskPreconditionCheckResult}",
                                           taskToExecute.Task.Id, thisNode.Id, taskToExecute.TaskPreconditionCheckResult);
                            break; // found a task to run, no need to check other batches
                        }
                    }

                    var task = taskToExecute?.Task;
                    if (task == null)
                    {
                        logger.Verbose("No task was popped from the queue for execution on node {Node}.", thisNode.Id);
                        return null;
                    }

                    // Computed before any state change. For example, a task queued 30 minutes ago
                    // with a 20-minute QueueTimeExpiry gives 30 > 20, so it is timed out instead
                    // of run.
                    var queueDuration = timeProvider.GetUtcNow() - task.QueueTime;
                    // A failed precondition is checked first, so it takes priority over both the
                    // timeout and execution.
                    if (taskToExecute?.TaskPreconditionCheckResult.IsFailed == true)
                    {
                        logger.Verbose("Task {Task} failed precondition checks: {Message}", task.Id,
                                       taskToExecute.TaskPreconditionCheckResult.Message);
                        FailTask(task, taskToExecute.TaskPreconditionCheckResult.Message);
                    }
                    else if (queueDuration > task.QueueTimeExpiry)
                    {
                        TimeoutTask(task);
                    }
                    else
                    {
                        await ExecuteTask(task, thisNode, innerCt);
                    }

                    // Each of the three branches changed the entity, so the change is flagged
                    // whether the task was failed, timed out or started.
                    UpdateServerTask(dbContext, task);

                    // Only a task whose state is now Executing is handed back for RunTask. A
                    // failed or timed-out task gives null, so TryToDoWork reports no work and
                    // pauses.
                    return task.State == ServerTaskState.Executing ? task : null;
                },
                cancellationToken, "TaskQueue.TryPopTask");

            return result;
        }

        /// <summary>
        /// Stamps LastModified and has the change tracker detect changes across the task's
        /// aggregate. The entity must already be tracked by dbContext, or GetEntryOrThrow throws.
        /// </summary>
        void UpdateServerTask(OctopusDbContext dbContext, ServerTask task)
        {
            using var activity = ActivitySources.TaskQueue.StartActivity();

            task.BumpLastModified(timeProvider.GetUtcNow());
            dbContext.ChangeTracker.GetEntryOrThrow(task).DetectAggregateChanges();
        }

        /// <summary>
        /// Resolves an ITaskPreconditionExecutor through its own executor call and returns that
        /// executor's rolled-up result for one task.
        /// </summary>
        async Task<RolledUpTaskPreconditionResult> ExecutePreconditionChecksInChildLifetimeScope(ServerTask task, CancellationToken cancellationToken)
        {
            return await unitOfWorkExecutorProvider.GetExecutor().Execute<ITaskPreconditionExecutor, RolledUpTaskPreconditionResult>(
               async (preconditionExecutor, ct) =>
               {
                   return await preconditionExecutor.Execute(task, ct);
               },
               cancellationToken, "ExecutePreconditionChecksInChildLifetimeScope");
        }

        /// <summary>
        /// Marks the task timed out, sets LastModified and sets an error message, all in memory.
        /// The caller then runs UpdateServerTask, which stamps LastModified again.
        /// </summary>
        void TimeoutTask(ServerTask task)
        {
            logger.Verbose("Task {Task} has exceeded its queue expiry time and has timed out", task.Id);

            task.Timeout(timeProvider.GetUtcNow());
            task.BumpLastModified(timeProvider.GetUtcNow());
            task.ErrorMessage =
                $"The task '{task.Name}' is too old and has been aborted. This can happen if Octopus Deploy was offline during the scheduled trigger time.";
        }

        /// <summary>
        /// Chooses the pipeline, starts the task on it and pins the task to this node. Raising
        /// QueueTimeExpiry to TimeSpan.MaxValue means the queueDuration &gt; QueueTimeExpiry
        /// comparison can never be true for this task afterwards.
        /// </summary>
        async Task ExecuteTask(ServerTask task, CalvaDorNode thisNode, CancellationToken cancellationToken)
        {
            using var activity = ActivitySources.TaskQueue.StartActivity();

            logger.Verbose("Executing task {Task} ({Description}) in space {Space} on node {Node}", task.Id, task.Description, task.SpaceId, thisNode.Id);

            // Selector errors and timeouts do not reach this method; they all fall back to V1.
            var executionPipeline = await GetExecutionPipelineToUse(task, cancellationToken);

            task.StartExecuting(OctopusApplication.InformationalVersion, timeProvider.GetUtcNow(), executionPipeline);
            task.QueueTimeExpiry = TimeSpan.MaxValue;
            task.ServerNodeId = thisNode.Id;
        }

        /// <summary>
        /// Wraps TryGetExecutionPipelineToUse so that any exception it throws is logged under the
        /// selector error key and V1 is returned.
        /// </summary>
        public async Task<ExecutionPipeline> GetExecutionPipelineToUse(ServerTask task, CancellationToken cancellationToken)
        {
            using var activity = ActivitySources.TaskQueue.StartActivity();

            try
            {
                return await TryGetExecutionPipelineToUse(task, cancellationToken);
            }
            catch (Exception ex)
            {
                logger.WithTheAbilityToEnableMonitoringFor(LogMessageKeys.ExecutionPipelineSelectorError)
                      .Error(ex, "Unexpected exception from determining task queue");
            }

            return ExecutionPipeline.V1;
        }

        /// <summary>
        /// Returns V2Resilient only when the selector, run in the task's space context, answers
        /// true before the factory timeout. A task with no space, a timeout, a cancellation or an
        /// error all give V1.
        /// </summary>
        public async Task<ExecutionPipeline> TryGetExecutionPipelineToUse(ServerTask task, CancellationToken cancellationToken)
        {
            using var activity = ActivitySources.TaskQueue.StartActivity();
            if (task.SpaceId == null)
            {
                return ExecutionPipeline.V1;
            }

            var execCompatibilityTimeout = ExecutionPipelineSelectorTimeoutFactory.TimeoutForPipelineSelectorExecution();

            // The linked token is cancelled by either the caller's token or the timeout, whichever
            // comes first.
            using var timeoutCts = new CancellationTokenSource(execCompatibilityTimeout);
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
            using var op = logger.BeginTimedOperation("Determining execution pipeline to use for ServerTask {ServerTask}", task.Id);
            try
            {
                var pipelineShouldBeV2 = await unitOfWorkExecutorProvider.GetExecutor()
                                                            .Execute<ISpaceContextSwitcher, bool>(async (spaceContextSwitcher, ct) =>
                                                            {
                                                                var spacePartition = SpacePartitionsDefinition.SpecificSpace(task.SpaceId);
                                                                return await spaceContextSwitcher.PerformInSpaceContext<IExecutionsPipelineSelector, bool>(
                                                                    spacePartition,
                                                                    (executionsPipelineSelector, ct2) => executionsPipelineSelector.ShouldUseExecutionsV2Pipeline(task, ct2),
                                                                    ct);
                                                            },
                                                            linkedCts.Token,
                                                            "TryGetExecutionPipelineToUse");
                // The timed operation is marked complete only on this path. The catches mark it
                // failed at Warning level.
                op.Complete();
                return pipelineShouldBeV2 ? ExecutionPipeline.V2Resilient : ExecutionPipeline.V1;
            }
            catch (OperationCanceledException oexc) when (timeoutCts.IsCancellationRequested)
            {
                // Reached only when the timeout source fired. A caller cancellation without the
                // timeout is handled by the general catch below.
                logger.WithTheAbilityToEnableMonitoringFor(LogMessageKeys.ExecutionPipelineSelectorError)
                      .ForContext("TimedOut", timeoutCts.IsCancellationRequested)
                      .ForContext("SuppliedCancellationTokenCancelled", cancellationToken.IsCancellationRequested)
                      .ForContext("DurationMS", (long)op.Elapsed.TotalMilliseconds)
                      .ForContext("Timeout", execCompatibilityTimeout)
                      .Warning(oexc, "Timed out trying to run CompatibilityDetector for {ServerTask} after {DurationS} seconds.",
                               task.Id, op.Elapsed.TotalSeconds);

                op.Fail(Serilog.Events.LogEventLevel.Warning);
            }
            catch (Exception e)
            {
                logger.WithTheAbilityToEnableMonitoringFor(LogMessageKeys.ExecutionPipelineSelectorError)
                      .ForContext("TimedOut", timeoutCts.IsCancellationRequested)
                      .ForContext("SuppliedCancellationTokenCancelled", cancellationToken.IsCancellationRequested)
                      .ForContext("DurationMS", (long)op.Elapsed.TotalMilliseconds)
                      .Warning(e, "Error while determining execution pipeline for ServerTask {ServerTask}", task.Id);

                op.Fail(Serilog.Events.LogEventLevel.Warning);
            }
            finally
            {
                // Logs the duration on every path, success or failure, under its own monitoring
                // key. Deployment tasks include their deployment id; other tasks log a fixed
                // placeholder.
                logger.WithTheAbilityToEnableMonitoringFor(LogMessageKeys.PipelineSelectorExecutionDuration)
                      .ForContext("TimedOut", timeoutCts.IsCancellationRequested)
                      .ForContext("SuppliedCancellationTokenCancelled", cancellationToken.IsCancellationRequested)
                      .ForContext("DurationMS", (long)op.Elapsed.TotalMilliseconds)
                      .Information("CompatibilityDetector of {ServerTask}({DeploymentId}) has run for {Duration}s.",
                                   task.Id,
                                   task.IsDeployment() ? task.GetDeploymentId() : "non-deployment-task",
                                   op.Elapsed.TotalSeconds);
            }

            // Reached only after one of the catches has run, so any failure yields V1.
            return ExecutionPipeline.V1;
        }

        /// <summary>
        /// A second call returns early. A call before Start throws NotSupportedException after the
        /// activity has started; the finally disposes the activity, and the source is left
        /// uncancelled.
        /// </summary>
        public void Stop()
        {
            Activity? activity = null;
            try
            {
                Task? task;
                lock (locker)
                {
                    if (shutdownCancellationTokenSource.IsCancellationRequested)
                        return;

                    activity = ActivitySources.Startup.StartActivity("TaskQueue.Stop");

                    task = taskQueueTask ?? throw new NotSupportedException("The task queue has not been started.");
                    taskQueueTask = null;

                    CurrentRunState = RunState.Stopping;
                    // Cancelling ends the loop's while check. It also cancels the token that Start
                    // passed to every poll, pause and task run.
                    shutdownCancellationTokenSource.Cancel();
                }

                // Blocks outside the lock until the loop finishes. The loop sets CurrentRunState
                // under the same lock, so waiting while holding it could deadlock.
                task.AsSync();

                // Stopped is set only after the loop has ended.
                CurrentRunState = RunState.Stopped;
                logger.Information("Task queue stopped");
            }
            finally
            {
                activity?.Dispose();
            }
        }

        /// <summary>
        /// Resolves this node, cancels its executing tasks, then waits for them. If the node cannot
        /// be found, it returns without doing anything.
        /// </summary>
        public async Task CancelRunningTasksInPreparationForShutdown(CancellationToken cancellationToken)
        {
            using var activity = ActivitySources.TaskQueue.StartActivity();

            var thisNode = await unitOfWorkExecutorProvider.GetExecutor().Execute<IOctopusQueryExecutor, CalvaDorNode?>(
                                                          async (queryExecutor, a) =>
                                                          {
                                                              return await clusterService.GetCurrentNode(queryExecutor, cancellationToken);
                                                          }, cancellationToken,
                                                          "CancelRunningTasksInPreparationForShutdown");

            if (thisNode == null)
                return;

            await CancelRunningTasksOnNodeAsync(thisNode, cancellationToken);

            if (thisNode != null)
            {
                using var transaction = await systemRelationalStore.BeginTransactionAsync("TaskQueue.CancelRunningTasksInPreparationForShutdown",
                                                                                    cancellationToken,
                                                                                    IsolationLevel.ReadCommitted);
                await WaitForTasksToFinish(thisNode, transaction, cancellationToken);
            }
        }

        /// <summary>
        /// Within one unit of work, takes row and update locks on this node's Executing tasks and
        /// cancels each one in the database. It also cancels the task's in-memory running instance
        /// when this process has one, and records a TaskCanceled event for the task.
        /// </summary>
        async Task CancelRunningTasksOnNodeAsync(CalvaDorNode node, CancellationToken ct)
        {
            await unitOfWorkExecutorProvider.GetExecutor().Execute<IOctopusQueryExecutor, CalvaDorNode>(
                                              async (queryExecutor, ct2) =>
                                              {
                                                  var nodeId = CalvaDorNode.BuildId(node.Name);

                                                  var candidates = queryExecutor.Query<ServerTask>()
                                                                                .WithTableHints(TableHint.RowLock, TableHint.UpdLock)
                                                                                .Where(t => t.State == ServerTaskState.Executing)
                                                                                .Where(t => t.ServerNodeId == nodeId);
                                                  // With the toggle on, V2Resilient tasks are not
                                                  // selected, so shutdown leaves them in the Executing
                                                  // state.
                                                  if (resilientExecutionsFeatureToggle.IsEnabled)
                                                    candidates = candidates.Where(s => s.ExecutionPipeline != ExecutionPipeline.V2Resilient);

                                                  var currentlyExecutingTasks = await candidates.ToListAsync(ct2);

                                                  foreach (var task in currentlyExecutingTasks)
                                                  {
                                                      logger.Information("Requesting abort of task {TaskId}", task.Id);
                                                      task.Cancel(false, timeProvider.GetUtcNow(), "The task was executing, but was canceled when the CalvaDor process that was executing the task was shut down.");
                                                      queryExecutor.Update(task);

                                                      // A task with no running instance in this process is
                                                      // not an error; it only gets the database cancel and
                                                      // the event.
                                                      runningTaskLookup.TryGetValue(task.Id.ToServerTaskId(), out var runningTask);
                                                      if (runningTask != null)
                                                          runningTask.Cancel("server shutdown");

                                                      await eventStore.StoreAsync(
                                                                                  queryExecutor,
                                                                                  Event.Build(EventCategory.TaskCanceled, spaceId: task.SpaceId)
                                                                                       .Append("Task ")
                                                                                       .AppendReference(task.DescriptionUnique, task.Id)
                                                                                       .Append(" was aborted due to server shutdown")
                                                                                       .ForModel(task), ct2);
                                                  }

                                                  return node;
                                              },
                                              ct, "CancelRunningTasksInPreparationForShutdown");
        }

        /// <summary>
        /// Polls until this node reports not alive, has no Executing tasks left, or more than 20
        /// seconds have passed. If tasks remain after a timeout, it logs them as a warning.
        /// </summary>
        async Task WaitForTasksToFinish(CalvaDorNode node, IRawReadQueryExecutor transaction, CancellationToken cancellationToken)
        {
            using var activity = ActivitySources.TaskQueue.StartActivity();

            var startTime = timeProvider.GetTimestamp();
            var maximumWaitTime = TimeSpan.FromSeconds(20);

            // Retry delays grow through 250 ms, 500 ms, 1 s, 1.5 s, 2 s and 2.5 s. The first six
            // waits add up to 7.75 s, leaving room for about five more 2.5 s waits before the
            // 20-second limit.
            var delayTable = new[]
            {
                TimeSpan.FromMilliseconds(250),
                TimeSpan.FromMilliseconds(500),
                TimeSpan.FromMilliseconds(1000),
                TimeSpan.FromMilliseconds(1500),
                TimeSpan.FromMilliseconds(2000),
                TimeSpan.FromMilliseconds(2500)
            };

            // Only a Retry result triggers another attempt; exceptions are not handled and
            // propagate. With int.MaxValue attempts allowed, the elapsed-time check in Execute is
            // what ends the loop.
            var retry = new ResiliencePipelineBuilder<WaitForTasksToFinishResult> { TimeProvider = timeProvider }
                                  .AddRetry(new()
                                   {
                                       ShouldHandle = new PredicateBuilder<WaitForTasksToFinishResult>().HandleResult(WaitForTasksToFinishResult.Retry),
                                       MaxRetryAttempts = int.MaxValue,
                                       DelayGenerator = args =>
                                                        {
                                                            TimeSpan result;
                                                            // AttemptNumber starts at 0, so the first retry
                                                            // waits 250 ms. Attempt 6 and every later attempt
                                                            // reuse the last entry, 2.5 s.
                                                            if (args.AttemptNumber >= delayTable.Length)
                                                            {
                                                                result = delayTable[^1];
                                                            }
                                                            else
                                                            {
                                                                result = delayTable[args.AttemptNumber];
                                                            }

                                                            return ValueTask.FromResult<TimeSpan?>(result);
                                                        }
                                   }).Build();

            // Runs a fresh read on each call. It lists this node's Executing task ids with the
            // same V2Resilient exclusion as the cancel step.
            async Task<List<string>> GetRunningTaskIds()
            {
                return await unitOfWorkExecutorProvider.GetExecutor().Execute<IReadQueryExecutor, List<string>>(
                                 async (queryExecutor, innerCt) =>
                                 {
                                     var tasks = queryExecutor.Query<ServerTask>()
                                                              .Where(t => t.ServerNodeId == node.Id && t.State == ServerTaskState.Executing);
                                     if (resilientExecutionsFeatureToggle.IsEnabled)
                                         tasks = tasks.Where(t => t.ExecutionPipeline != ExecutionPipeline.V2Resilient);

                                     var ids = await tasks.Select(t => t.Id).ToListAsync(innerCt);

                                     return ids;
                                 }, cancellationToken, "CancelRunningTasksInPreparationForShutdown");
            }

            async ValueTask<WaitForTasksToFinishResult> Execute(CancellationToken ct)
            {
                // Checked at the start of each attempt, so an attempt that starts after 20 seconds
                // returns TimedOut without querying the database.
                if (timeProvider.GetElapsedTime(startTime) > maximumWaitTime)
                    return WaitForTasksToFinishResult.TimedOut;

                var status = await unitOfWorkExecutorProvider.GetExecutor().Execute<IReadQueryExecutor, CalvaDorNodeStatus>((queryExecutor, innerCt) => clusterService.GetCurrentNodesStatus(queryExecutor, innerCt), ct, "WaitForTasksToFinish");
                // A node with no status, or one that is not alive at the current time, counts as
                // Done without checking its tasks.
                if (status == null || !status.IsAlive(timeProvider.GetUtcNow()))
                    return WaitForTasksToFinishResult.Done;

                var runningTasks = await GetRunningTaskIds();
                if (runningTasks.None())
                    return WaitForTasksToFinishResult.Done;

                logger.Information("Waiting for node to complete or cancel {RunningTasksCount} task(s). TaskIds: {TaskIds}",
                                   runningTasks.Count, runningTasks);
                return WaitForTasksToFinishResult.Retry;
            }

            // The result is Done or TimedOut. Only TimedOut continues to the final check below.
            var result = await retry.ExecuteAsync(Execute, cancellationToken);
            if (result == WaitForTasksToFinishResult.Done)
                return; // We're done, no remaining tasks to wait for

            // After a timeout the task ids are read once more before warning.
            var remainingTasks = await GetRunningTaskIds();
            if (remainingTasks.None())
                return;          // hey, the tasks finished while we retried.

            logger.Warning("{RemainingTasksCount} task(s) still running after shutdown has been requested. TaskIds: {TaskIds}",
                           remainingTasks.Count, remainingTasks);
        }
    }
}

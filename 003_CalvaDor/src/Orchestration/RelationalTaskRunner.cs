using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using Autofac;
using Newtonsoft.Json.Linq;
using Nevermore;
using Octopus.Core.Model;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Resources;
using Octopus.Diagnostics;
using CalvaDor.Communications.Lifecycles;
using Octopus.Shared;
using Octopus.Shared.Diagnostics;
using Octopus.Core.Tasks;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration
{
    /// <summary>
    /// Runs server tasks in memory, records their final state in the store, and uses a background
    /// thread to cancel tasks that overrun their execution time.
    /// </summary>
    public class RelationalTaskRunner : ITaskRunner, IDisposable
    {
        readonly IDictionary<string, TaskRegistration> registrations = new Dictionary<string, TaskRegistration>(StringComparer.OrdinalIgnoreCase);
        readonly ConcurrentDictionary<string, Lazy<IRunningTask>> runningTasks = new ConcurrentDictionary<string, Lazy<IRunningTask>>();
        readonly ILogWithContext log = Log.Octopus();
        private readonly ILifecycleEvaluator lifecycleEvaluator;
        readonly ILifetimeScope lifetimeScope;
        readonly IRelationalStore store;
        readonly Thread cancelCheckThread;
        readonly int millisBetweenCancellationChecks;
        private readonly IBlockingThreadCoordinator blockingThreadCoordinator;
        bool complete;
        Stopwatch watch;
        readonly ConcurrentDictionary<string, Stopwatch> taskWatches = new ConcurrentDictionary<string, Stopwatch>(StringComparer.OrdinalIgnoreCase);

        static readonly TimeSpan DefaultIntervalBetweenCancellationChecks = TimeSpan.FromSeconds(4);

        public RelationalTaskRunner(
            ILifetimeScope lifetimeScope,
            IRelationalStore store,
            ILifecycleEvaluator lifecycleEvaluator,
            IBlockingThreadCoordinator blockingThreadCoordinator)
            : this(lifetimeScope, store, blockingThreadCoordinator, DefaultIntervalBetweenCancellationChecks)
        {
            this.lifecycleEvaluator = lifecycleEvaluator;
            
        }
        
        public RelationalTaskRunner(ILifetimeScope lifetimeScope, IRelationalStore store, IBlockingThreadCoordinator blockingThreadCoordinator, TimeSpan intervalBetweenCancellationChecks)
        {
            this.lifetimeScope = lifetimeScope;
            this.store = store;
            this.blockingThreadCoordinator = blockingThreadCoordinator;
            this.millisBetweenCancellationChecks = (int)intervalBetweenCancellationChecks.TotalMilliseconds;
            cancelCheckThread = new Thread(RunCancellationCheck) { Name = "Task Cancellation Checker" };
            // The checker thread starts as soon as the runner is built and runs until Dispose.
            cancelCheckThread.Start();
        }

        public void RegisterTasks(Assembly assembly)
        {
            foreach (var reg in from type in assembly.GetTypes()
                                let controllerAttribute = (TaskControllerAttribute)type
                                    .GetCustomAttributes(typeof(TaskControllerAttribute), true)
                                    .FirstOrDefault()
                                where controllerAttribute != null
                                select new TaskRegistration(controllerAttribute.TaskName, type, controllerAttribute.ArgumentsType))
            {
                // Names are compared ignoring case; a second controller with the same name makes
                // Add throw.
                registrations.Add(reg.TaskName, reg);
            }
        }

        public void Execute(ServerTask task)
        {
            TaskRegistration registration;
            if (!registrations.TryGetValue(task.Name, out registration))
                throw new InvalidOperationException("Unknown task: " + task.Name);

            // Wrapped in Lazy so a losing TryAdd never constructs a RunningTask.
            var @lazy = new Lazy<IRunningTask>(
                () => new RunningTask(
                    task.Id,
                    task.GetCorrelationId(),
                    task.Description,
                    task.AdditionalDescription,
                    registration.ControllerType,
                    CreateTaskArguments(task).ToObject(registration.ArgumentsType),
                    lifetimeScope,
                    TaskComplete));

            if (!runningTasks.TryAdd(task.Id, lazy))
                throw new InvalidOperationException(string.Format("The task '{0}' appears to have been attempted to start twice - a new call to Execute was made while the task was already executing.", task.Id));

            // Each task gets its own stopwatch, so a later Execute does not restart the timing of
            // tasks still running.
            watch = Stopwatch.StartNew();
            taskWatches[task.Id] = watch;
            lazy.Value.Start();
        }

        static JObject CreateTaskArguments(ServerTask task)
        {
            // With no properties the original arguments are returned; otherwise a clone is made so
            // the stored task's arguments are left unchanged.
            if (task.Properties == null || task.Properties.Count == 0) return task.Arguments;
            var argumentsClone = (JObject)task.Arguments.DeepClone();
            argumentsClone["Properties"] = JObject.FromObject(task.Properties);
            return argumentsClone;
        }

        /// <summary>
        /// Callback from RunningTask when it stops; maps its outcome to a persisted task state.
        /// </summary>
        void TaskComplete(string taskId, Exception error)
        {
            Lazy<IRunningTask> taskController;
            runningTasks.TryGetValue(taskId, out taskController);

            using (var tx = store.BeginTransaction(RetriableOperation.Read,
                $"RelationalTaskRunner.TaskComplete {taskId}"))
            {
                var task = tx.Load<ServerTask>(taskId);
                // A task deleted from the store while running is left as is, and it stays in the
                // running-task map.
                if (task == null) return;

                // This will have been completed, no longer executing. And it wasn't canceled by a user.
                if (task.State == TaskState.Executing)
                {
                    task.State = TaskState.Success;
                }
                if (task.State == TaskState.Cancelling)
                {
                    task.State = TaskState.Canceled;
                }

                // Overwrite the task completion state with Queued, as it wasn't complete.
                if (taskController != null && taskController.Value.IsPaused() && task.State != TaskState.Canceled)
                {
                    task.State = TaskState.Queued;
                }
                else
                {
                    if (!task.CompletedTime.HasValue)
                        task.CompletedTime = DateTimeOffset.UtcNow;
                    task.LastUpdatedTime = DateTimeOffset.UtcNow;

                    // Errors do not override a user cancel; a wrapped OperationCanceledException
                    // is recorded as Canceled rather than Failed.
                    if (error != null && task.State != TaskState.Canceled)
                    {
                        var inner = error.UnpackFromContainers();
                        task.State = inner is OperationCanceledException ? TaskState.Canceled : TaskState.Failed;
                        task.ErrorMessage = error.PrettyPrint(); // Full error message for the server log
                    }
                }

                // The stopwatch measures from when the RunningTask starts running, we want to know
                // how long the task has been in Queued | Executing | Cancelling. We need to take
                // into account if this task got queued for long periods of time.
                Stopwatch taskWatch;
                var additionalTime = taskWatches.TryGetValue(taskId, out taskWatch) ? taskWatch.Elapsed : watch.Elapsed;
                // Whole seconds are added to any duration already stored, so a task that was
                // paused and requeued accumulates time across runs.
                task.DurationSeconds += Convert.ToInt32(additionalTime.TotalSeconds);

                tx.Update(task);
                tx.Commit();
            }

            // Removed only after the state is committed, so the cancellation checker still sees
            // the task until its final state is saved.
            runningTasks.TryRemove(taskId, out taskController);
            Stopwatch removedWatch;
            taskWatches.TryRemove(taskId, out removedWatch);
            lifecycleEvaluator?.NotifyTaskSucceeded(taskId); //If other tasks are blocked and waiting for this one to succeed
            // Wakes the task queue so a waiting task can start without waiting for its next poll.
            blockingThreadCoordinator.Pulse("ServerTaskQueue"); //This task is completed, so check if the next task can be run
        }

        void RunCancellationCheck()
        {
            while (!complete)
            {
                try
                {
                    CheckForCancellationOrPause();
                }
                catch (Exception ex)
                {
                    log.Error(ex, "An error occurred when checking for canceled tasks");
                }

                // Waits between checks; Dispose pulses this name to end the wait early.
                blockingThreadCoordinator.Pause("ServerTaskCancellation", millisBetweenCancellationChecks);
            }
        }

        void CheckForCancellationOrPause()
        {
            foreach (var task in GetOwnedExecutingAndCancellingTasks())
            {
                Lazy<IRunningTask> lazyRunningTask;
                // May be false when server has just started and is re-queuing a running task that was shutdown midway
                runningTasks.TryGetValue(task.Id, out lazyRunningTask);

                // Check if task has exceeded expiry time - these are tasks that are Executing, but we've not seen a heartbeat.
                if (task.State == TaskState.Executing)
                {
                    // An executing task with no start time cannot be timed, so it is skipped.
                    if (!task.StartTime.HasValue) continue;

                    // Task has just been resumed and now needs to be completed
                    if (lazyRunningTask != null && lazyRunningTask.Value.FailedToComplete())
                    {
                        lazyRunningTask.Value.ReattemptCompleteTask();
                        continue;
                    }

                    // A zero expiry means no time limit.
                    if (task.ExecutionTimeExpiry == TimeSpan.Zero) //infinite
                    {
                        continue;
                    }

                    var startTime = task.StartTime.Value;
                    // Compares the offset's DateTime component with UtcNow, so the start time is
                    // taken as already UTC.
                    if (DateTime.UtcNow.Subtract(startTime.DateTime) < task.ExecutionTimeExpiry)
                    {
                        continue;
                    }

                    // Changes only the loaded copy; the branch below acts on it.
                    task.State = TaskState.Cancelling;
                }

                // Task was just set to cancelling or hung for some reason. State.Cancelling covers both as it will update down below
                // If the task has been moved to a Cancelling state then we should try to cancel it
                // If the task was paused then we need to re-requeue so that it gets restarted again
                if (task.State == TaskState.Cancelling && lazyRunningTask != null)
                {
                    lazyRunningTask.Value.Cancel(); // This isn't the same as cancelling this loop.

                    if (lazyRunningTask.Value.IsPaused())
                    {
                        task.HasPendingInterruptions = true;
                        // A paused task is put back in the queue so it restarts instead of being
                        // canceled.
                        task.State = TaskState.Queued;
                    }
                }
            }
        }

        /// <summary>
        /// Only tasks this runner holds in memory are queried; with none, the store is not touched.
        /// </summary>
        IReadOnlyList<ServerTask> GetOwnedExecutingAndCancellingTasks()
        {
            var ids = runningTasks.Keys.ToArray();
            if (ids.Length == 0)
                return new ServerTask[0];

            using (var tx = store.BeginTransaction(RetriableOperation.Read, $"{nameof(RelationalTaskRunner)}.{nameof(GetOwnedExecutingAndCancellingTasks)}"))
            {
                return tx.Query<ServerTask>()
                    .Where(string.Format(
                        "Id in @ids and State in ('{0}','{1}')", TaskState.Executing, TaskState.Cancelling))
                    .Parameter("ids", ids)
                    .ToList();
            }
        }

        class TaskRegistration
        {
            public readonly string TaskName;
            public readonly Type ControllerType;
            public readonly Type ArgumentsType;

            public TaskRegistration(string taskName, Type controllerType, Type argumentsType)
            {
                TaskName = taskName;
                ControllerType = controllerType;
                ArgumentsType = argumentsType;
            }
        }

        public void Dispose()
        {
            // Set before the pulse so the checker loop exits after waking, and Join then waits for
            // that thread to finish.
            complete = true;
            blockingThreadCoordinator.Pulse("ServerTaskCancellation");
            cancelCheckThread.Join();
        }
    }
}

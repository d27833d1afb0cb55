/*
 * Drives one server task from start to a final state, as a persistent actor whose saved state is
 * only the task id. A start command loads the task document and closes it at once if it is already
 * cancelling or cancelled. A task in any other non-Queued state fails the activity. A Queued task
 * gets this actor's id stamped on it, its work message is dispatched under the supervised "Run
 * Task" operation, and a 3-second status reminder is armed. Each reminder re-reads the document,
 * forwards a cancel while the task is Cancelling, syncs the pending-interruption flag and re-arms
 * itself while the task is live. The supervision callbacks write the final state, each guarded so
 * a task already out of Queued, Executing or Cancelling is left alone.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Platform.Deployment.Diagnostics;
using Octopus.Platform.Deployment.Logging;
using Octopus.Platform.Deployment.Messages.ServerTasks;
using Octopus.Platform.Diagnostics;
using Octopus.Platform.Documents.Model.ServerTasks;
using Octopus.Platform.Documents.Persistence.Indexes;
using Octopus.Platform.Model;
using CalvaDor.Communications.Lifecycles;
using CalvaDor.Web.Api.Actions;
using Pipefish;
using Pipefish.Core;
using Pipefish.Hosting;
using Pipefish.Messages;
using Pipefish.Messages.Supervision;
using Pipefish.Messages.Timing;
using Pipefish.Supervision;
using Raven.Client;
using Raven.Client.Linq;

namespace CalvaDor.Orchestration
{
    /// <summary>
    /// The start command both creates the actor and is received by it; elapsed reminders drive the
    /// status loop, and a failed reminder request is turned into a failed task.
    /// </summary>
    [Description("Task Controller")]
    public class TaskController : PersistentActor<TaskControllerState>, 
        ICreatedByAsync<StartTaskCommand>,
        IReceiveAsync<StartTaskCommand>,
        IReceive<TimeoutElapsedEvent>,
        IHandleFailed<SetTimeoutCommand>
    {
        /// <summary>
        /// Shared by the constructor's registration and BeginOperation; the completion and
        /// item-failure callbacks are attached to this operation name, so both uses must match.
        /// </summary>
        const string RunTask = "Run Task";
        /// <summary>
        /// Name given to every status reminder this actor schedules.
        /// </summary>
        const string CheckStatusTimeoutReminder = "Check Status";

        readonly IDocumentStore store;
        readonly ITaskDetailsReader reader;
        readonly ISupervisedActivity supervised;
        readonly TimeSpan StatusCheckInterval = TimeSpan.FromSeconds(3);
        /// <summary>
        /// Added to the current time for each forwarded cancel: a check run at 10:00:00 UTC sends a
        /// deadline of 10:01:30 UTC.
        /// </summary>
        readonly TimeSpan CancellationTimeout = TimeSpan.FromSeconds(90);

        public TaskController(IDocumentStore store, ITaskDetailsReader reader)
        {
            this.store = store;
            this.reader = reader;

            // Maps supervision events to the handlers below; completion and item failure are bound
            // to the Run Task operation, while timeouts and cancellation apply to the whole
            // activity.
            supervised = RegisterAspect(
                new SupervisedActivity(
                    config =>
                        config
                            .OnProcessTimeout(TaskTimedOut)
                            .OnCancelling(TaskCancelling)
                            .OnCancelled(TaskCancelled)
                            .OnCancellationTimeout(TaskCancellationTimedOut)
                            .Operation(RunTask)
                                .OnItemFailure(TaskFailed)
                                .OnCompletion(TaskCompleted)
                ));
        }

        public async Task ReceiveAsync(StartTaskCommand command)
        {
            // Replaces any earlier state; every later handler finds the task through this id.
            Data = new TaskControllerState { TaskId = command.TaskId };
            supervised.Activity.TraceFormat("Starting task {0}", command.TaskId);

            using (var session = store.SafeOpenAsyncSession())
            {
                var task = await session.LoadAsync<ServerTask>(command.TaskId);
                // A task cancelled before it ran is closed as Cancelled and the activity succeeds,
                // with no work dispatched and no reminder armed.
                if (task.State == TaskState.Cancelling || task.State == TaskState.Cancelled)
                {
                    task.State = TaskState.Cancelled;
                    task.CompletedTime = DateTimeOffset.UtcNow;
                    await session.SaveChangesAsync();
                    supervised.Succeed();
                    return;
                }

                // Any other state, such as Executing or Success, fails the activity without saving
                // anything or starting the status loop.
                if (task.State != TaskState.Queued)
                {
                    supervised.Fail(string.Format("Task {0} is not ready for execution", Data.TaskId));
                    return;
                }

                // Saved before the work is dispatched, so the document names its controlling actor
                // by the time the operation runs.
                task.ActorId = Id.ToString();
                task.LastUpdatedTime = DateTimeOffset.UtcNow;
                await session.SaveChangesAsync();
            }

            // The dispatched message's id ties the operation to its outcome; the status loop
            // starts only once the operation has begun.
            supervised.BeginOperation(RunTask, Dispatch(command.StartCorrelatedMessageBody).Id);
            SetTimeout(StatusCheckInterval, CheckStatusTimeoutReminder);
        }

        /// <summary>
        /// Each status check re-arms itself in the finally block, so exactly one reminder is
        /// outstanding while the task is Queued, Executing or Cancelling; on a missing task or a finished state
        /// the loop stops for good.
        /// </summary>
        public void Receive(TimeoutElapsedEvent timeout)
        {
            using (var session = store.SafeOpenSession())
            {
                // Declared outside the try so the finally block can decide whether to re-arm from
                // the state that was loaded.
                ServerTask serverTask = null;
                try
                {
                    serverTask = session.Load<ServerTask>(Data.TaskId);
                    
                    // Returning here still runs the finally block, but with no task loaded no
                    // reminder is set, so the loop ends.
                    if (serverTask == null)
                        return;

                    // Each check that finds the task Cancelling sends this actor a CancelCommand
                    // whose deadline is 90 seconds past the current time.
                    if (serverTask.State == TaskState.Cancelling)
                    {
                        // we don't know what state the ITask::Run operation is in - we're waiting for it
                        // to quit nicely, or timeout in which case we'll cancel forcibly, or maybe quit and
                        // thus justify marking the task as cancelled already

                        Send(Id, new CancelCommand(DateTime.UtcNow.Add(CancellationTimeout)));
                    }

                    // The document is written only when the index result differs from the stored
                    // flag, so a steady task costs no save on each tick.
                    var pending = HasPendingInterruptions(session, serverTask);
                    if (pending != serverTask.HasPendingInterruptions)
                    {
                        serverTask.HasPendingInterruptions = pending;
                        session.SaveChanges();
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged, not rethrown; if the task had loaded, the finally block
                    // still re-arms the loop.
                    supervised.Activity.Error(ex);
                }
                finally
                {
                    // once a task is complete, it won't end up back in an executable state, so we don't need to check anymore
                    if (serverTask != null && (serverTask.State == TaskState.Executing || serverTask.State == TaskState.Queued || serverTask.State == TaskState.Cancelling))
                    {
                        // Uses the state as loaded at the start of this check, so a task seen as
                        // live gets one more check.
                        SetTimeout(StatusCheckInterval, CheckStatusTimeoutReminder);
                    }
                }

            }
        }

        /// <summary>
        /// True when any indexed interruption that lists this task's id among its related documents
        /// is still Pending; it reads index projections rather than whole interruption documents.
        /// </summary>
        static bool HasPendingInterruptions(IDocumentSession session, ServerTask task)
        {
            return session.Query<InterruptionsIndex.Result, InterruptionsIndex>()
                .AsProjection<InterruptionsIndex.Result>()
                .Any(m => m.RelatedDocumentIds.Any(i => i == task.Id) && m.Status == (int) InterruptionStatus.Pending);
        }

        void TaskCompleted()
        {
            Thread.Sleep(TimeSpan.FromMilliseconds(100));

            using (var session = store.SafeOpenSession())
            {
                var task = session.LoadRequired<ServerTask>(Data.TaskId);
                // Another handler may already have written a final state; the early return then
                // skips the Success write, the event and Succeed.
                if (!IsExecuting(task))
                    return; // nothing to do here, something else has beaten us to the punch

                task.State = TaskState.Success;
                task.LastUpdatedTime = DateTimeOffset.UtcNow;
                task.CompletedTime = DateTimeOffset.UtcNow;
                task.HasPendingInterruptions = false;
                // Taken from the task's log through the reader, whereas the failure path always
                // sets this flag to true.
                task.HasWarningsOrErrors = reader.HasWarningsOrErrors(task.Id);
                session.SaveChanges();
            }
			
			// The lifecycle evaluator is told of success only after the Success state has been
			// saved.
			Send(Space.WellKnownActorId("Octopus.LifecycleEvaluator"), new TaskSucceededEvent(Data.TaskId));

            supervised.Succeed();
        }

        /// <summary>
        /// Returns Unhandled whether or not the state was written, so the supervision aspect goes
        /// on to treat the failure itself.
        /// </summary>
        Intervention TaskFailed(Guid activityId, Error error)
        {
            if (MarkTaskAsFailed())
            {
                supervised.Activity.Verbose("The task failed");
            }
            return Intervention.Unhandled;
        }

        /// <summary>
        /// Returns true only when this call wrote Failed; false means the task had already left
        /// Queued, Executing and Cancelling.
        /// </summary>
        bool MarkTaskAsFailed()
        {
            using (var session = store.SafeOpenSession())
            {
                var task = session.LoadRequired<ServerTask>(Data.TaskId);
                if (!IsExecuting(task))
                    return false; // nothing to do here, something else has beaten us to the punch

                task.State = TaskState.Failed;
                task.LastUpdatedTime = DateTimeOffset.UtcNow;
                task.CompletedTime = DateTimeOffset.UtcNow;
                task.HasPendingInterruptions = false;
                task.HasWarningsOrErrors = true;
                session.SaveChanges();
            }
			
			return true;
        }

        /// <summary>
        /// Only logs; the state stays Cancelling until the cancelled or cancellation-timeout
        /// callback runs.
        /// </summary>
        void TaskCancelling()
        {
            supervised.Activity.Info("Cancellation requested...");
        }

        /// <summary>
        /// A cancel that outlives its deadline ends as TimedOut, not Cancelled.
        /// </summary>
        void TaskCancellationTimedOut()
        {
            supervised.Activity.Error("Cancellation of the task timed out");
            using (var session = store.SafeOpenSession())
            {
                var task = session.LoadRequired<ServerTask>(Data.TaskId);
                if (!IsExecuting(task))
                    return; // nothing to do here, something else has beaten us to the punch

                task.State = TaskState.TimedOut;
                task.CompletedTime = DateTimeOffset.UtcNow;
                task.HasPendingInterruptions = false;

                session.SaveChanges();
            }
        }

        void TaskCancelled()
        {
            supervised.Activity.Info("Cancellation the task of is complete");
            supervised.Activity.Abandoned();

            // Runs before the state guard, so pending interruptions are cancelled even when the
            // task already has a final state.
            CancelPendingInterruptions();

            using (var session = store.SafeOpenSession())
            {
                var task = session.LoadRequired<ServerTask>(Data.TaskId);
                if (!IsExecuting(task))
                    return; // nothing to do here, something else has beaten us to the punch
                
                task.State = TaskState.Cancelled;
                task.CompletedTime = DateTimeOffset.UtcNow;
                task.HasPendingInterruptions = false;

                session.SaveChanges();
            }
        }

        /// <summary>
        /// Failures are logged and swallowed so that the cancelled handler can still write the
        /// task's state.
        /// </summary>
        void CancelPendingInterruptions()
        {
            try
            {
                using (var session = store.SafeOpenSession())
                {
                    foreach (var interruption in session.Query<Interruption, InterruptionsIndex>().Where(m => m.RelatedDocumentIds.Any(i => i == Data.TaskId) && m.Status == (int) InterruptionStatus.Pending))
                    {
                        // The query already filters on Pending, but index results can lag behind
                        // the documents, so each loaded interruption is checked again before
                        // Cancel.
                        if (interruption.Status != InterruptionStatus.Pending)
                            continue;

                        interruption.Cancel();
                    }

                    // One save writes all the cancelled interruptions together.
                    session.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                supervised.Activity.Error(ex, "Failed to cancel pending interruptions");
            }
        }

        /// <summary>
        /// The same three states the status loop re-arms on; Success, Failed, Cancelled and
        /// TimedOut all return false.
        /// </summary>
        bool IsExecuting(ServerTask task)
        {
            var executingStates = new[] {TaskState.Queued, TaskState.Executing, TaskState.Cancelling};
            return executingStates.Contains(task.State);
        }

        /// <summary>
        /// A process timeout marks the task TimedOut under the same guard as the other final-state
        /// handlers.
        /// </summary>
        void TaskTimedOut()
        {
            supervised.Activity.FatalFormat("The task timed out", Data.TaskId);
            using (var session = store.SafeOpenSession())
            {
                var task = session.LoadRequired<ServerTask>(Data.TaskId);
                if (!IsExecuting(task))
                    return; // nothing to do here, something else has beaten us to the punch

                task.State = TaskState.TimedOut;
                task.LastUpdatedTime = DateTimeOffset.UtcNow;
                task.HasPendingInterruptions = false;
                session.SaveChanges();
            }
        }

        /// <summary>
        /// Runs when scheduling a reminder fails; the activity is failed only if this call was the
        /// one that wrote Failed.
        /// </summary>
        public void HandleFailed(SetTimeoutCommand failedMessage, Error error)
        {
            // This should never happen, but we should mark the task as failed just in case there are weird
            // optimization issues at play that would cause this to show up under the error log.
            if (MarkTaskAsFailed())
                supervised.Fail("The task failed to set a required timeout", error.ToException());
        }
    }

    /// <summary>
    /// Persisted actor state, holding just the task id set by the start command.
    /// </summary>
    public class TaskControllerState
    {
        public string TaskId { get; set; }
    }
}

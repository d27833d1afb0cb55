/*
 * Runs stored tasks. RegisterTask maps a task name to a builder for its start message, and Execute
 * uses that builder, then starts the activity in a child Autofac scope. About every two seconds it
 * reloads the task to pick up a cancellation and saves the growing log as an attachment. At the
 * end it writes the final state. A per-task lock object, keyed by task Id, makes Pause, the
 * polling writes and the completion write run one at a time for the same task. A monitor-guarded
 * set records which concurrency tags are running, and GetActiveConcurrencyTags reads it. A task
 * name must be registered before Execute is called for it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Autofac;
using log4net;
using Octopus.Core.Model;
using Octopus.Core.Persistance;
using Octopus.Shared.Activities;
using Octopus.Shared.Util;
using Raven.Abstractions.Data;
using Raven.Client;
using Raven.Json.Linq;
using Task = System.Threading.Tasks.Task;

namespace CalvaDor.Tasks
{
    public class TaskRunner : ITaskRunner
    {
        readonly Autofac.ILifetimeScope lifetimeScope;
        readonly IUnitOfWorkFactory unitOfWork;
        readonly ILog log;
        /// <summary>
        /// Holds one lock object per task Id, created on first use. Because the key is the Id, a
        /// task instance reloaded from the session still maps to the same lock object.
        /// </summary>
        readonly ConcurrentDictionary<string, object> taskLocks = new ConcurrentDictionary<string, object>();

        /// <summary>
        /// Tags of tasks now executing; every read and write holds the monitor on this set.
        /// </summary>
        readonly HashSet<string> currentlyRunningConcurrencyTags = new HashSet<string>();
        /// <summary>
        /// Plain dictionary filled through RegisterTask; Execute only reads it through
        /// CreateMessageToStartTask.
        /// </summary>
        readonly Dictionary<string, Func<global::Octopus.Core.Model.Task, StartControllerMessage>> messageBuilders = new Dictionary<string, Func<global::Octopus.Core.Model.Task, StartControllerMessage>>();

        public TaskRunner(ILifetimeScope lifetimeScope, ILog log, IUnitOfWorkFactory unitOfWork)
        {
            this.lifetimeScope = lifetimeScope;
            this.log = log;
            this.unitOfWork = unitOfWork;
        }

        public void RegisterTask(string name, Func<global::Octopus.Core.Model.Task, StartControllerMessage> messageCallback)
        {
            // Registering the same name again replaces the earlier builder.
            messageBuilders[name] = messageCallback;
        }

        public void Execute(global::Octopus.Core.Model.Task task)
        {
            log.Debug("Executing task: " + task.Name + " / " + task.Id);

            // Tasks with a null or empty tag are never added to the running set.
            var key = task.ConcurrencyTag;
            if (!string.IsNullOrEmpty(key))
            {
                var locked = false;
                try
                {
                    Monitor.Enter(currentlyRunningConcurrencyTags, ref locked);
                    currentlyRunningConcurrencyTags.Add(key);
                }
                finally
                {
                    if (locked)
                        Monitor.Exit(currentlyRunningConcurrencyTags);
                }
            }

            // Built before the scope opens, so an unknown task name throws before any log is read;
            // the tag added above is removed again before the exception is rethrown.
            StartControllerMessage message;
            try
            {
                message = CreateMessageToStartTask(task);
            }
            catch
            {
                if (!string.IsNullOrEmpty(key))
                {
                    lock (currentlyRunningConcurrencyTags)
                        currentlyRunningConcurrencyTags.Remove(key);
                }
                throw;
            }
            // The child scope is disposed once the task is completed, so anything the runspace
            // resolves lives only as long as this task.
            using (var childScope = lifetimeScope.BeginLifetimeScope())
            {
                // The earlier log (or null when there is no attachment yet) is handed to every
                // serialization below, so the serializer sees it together with the current state.
                var existingLog = GetExistingLog(task);

                var runspace = childScope.Resolve<IActivityRunspace>();
                var state = runspace.StartActivity(message);
                
                // Each pass sleeps 2000 ms and then saves, so the stored log and a requested
                // cancellation are picked up at most about two seconds late.
                while (!state.IsComplete)
                {
                    Thread.Sleep(2000);
                    CheckForCancellationAndUpdateLog(state, unitOfWork, task, existingLog);
                }

                try
                {
                    // Called after IsComplete so that an exception the activity ended with comes
                    // out here, where it is logged, and CompleteTask still runs.
                    state.WaitForComplete();
                }
                catch (Exception ex)
                {
                    // Handled inside the state, but this ensures the task doesn't stay in a running forever state.
                    log.Error(ex);
                    state.Log.Error(ex.Message, ex);
                }

                CompleteTask(state, unitOfWork, task, existingLog);
            }
        }

        /// <summary>
        /// Loads a fresh copy of the task under its lock and pauses it; errors are logged and not
        /// rethrown.
        /// </summary>
        public void Pause(global::Octopus.Core.Model.Task task)
        {
            var locked = false;
            try
            {
                Monitor.Enter(GetLock(task), ref locked);
                unitOfWork.InSession(session =>
                {
                    try
                    {
                        task = session.Load<global::Octopus.Core.Model.Task>(task.Id);
                        task.Pause();
                        task.LastUpdatedTime = DateTimeOffset.UtcNow;
                    }
                    catch (Exception ex)
                    {
                        log.Error("Unable to update task status: " + ex.Message, ex);
                    }
                });
            }
            finally
            {
                if (locked)
                    Monitor.Exit(GetLock(task));
            }
        }

        public IList<string> GetActiveConcurrencyTags()
        {
            var locked = false;
            IList<string> tags;
            try
            {
                Monitor.Enter(currentlyRunningConcurrencyTags, ref locked);
                // Returns a copy taken under the lock, so callers can enumerate it without holding
                // the lock while Execute and CompleteTask change the set.
                tags = new List<string>(currentlyRunningConcurrencyTags);
            }
            finally
            {
                if (locked)
                    Monitor.Exit(currentlyRunningConcurrencyTags);
            }
            return tags;
        }

        private StartControllerMessage CreateMessageToStartTask(global::Octopus.Core.Model.Task task)
        {
            Func<global::Octopus.Core.Model.Task, StartControllerMessage> callback;
            // An unknown name throws InvalidOperationException, which Execute catches to drop the
            // tag before rethrowing.
            if (!messageBuilders.TryGetValue(task.Name, out callback))
                throw new InvalidOperationException("The task runner does not know how to create a message for the task: " + task.Name);

            var startMessage = callback(task);
            // The task's stored Arguments replace whatever the builder put in the message.
            startMessage.Arguments = task.Arguments;
            return startMessage;
        }

        private object GetLock(global::Octopus.Core.Model.Task task)
        {
            return taskLocks.GetOrAdd(task.Id, id => new object());
        }

        /// <summary>
        /// Called from the polling loop. It reloads the task, cancels the running state if the
        /// stored task is Cancelled, saves the log and stamps LastUpdatedTime. Exceptions are only
        /// logged, so one failed save does not stop the polling.
        /// </summary>
        private void CheckForCancellationAndUpdateLog(IActivityState state, IUnitOfWorkFactory unitOfWork, global::Octopus.Core.Model.Task task, ActivityElement originalLog)
        {
            var locked = false;
            try
            {
                Monitor.Enter(GetLock(task), ref locked);
                unitOfWork.InSession(session =>
                {
                    try
                    {
                        task = session.Load<global::Octopus.Core.Model.Task>(task.Id);
                        // Refresh forces the document to be read again from the store, so a
                        // cancellation written by another session is seen.
                        session.Advanced.Refresh(task);
                        if (task.State == TaskState.Cancelled)
                            state.Cancel();

                        SerializeActivityLog(state, session, task, originalLog);

                        // Update the LastUpdatedTime so any clients know the log has changed
                        task.LastUpdatedTime = DateTimeOffset.UtcNow;
                    }
                    catch (Exception ex)
                    {
                        log.Error("Unable to update task status: " + ex.Message, ex);
                    }
                });
            }
            finally
            {
                if (locked)
                    Monitor.Exit(GetLock(task));
            }
        }

        /// <summary>
        /// Writes the final state. A task still Running becomes Success; any activity error then
        /// overrides that. For example, a root TaskCanceledException gives Cancelled, and any other
        /// error gives Failed with its summary. A task in another state and without an error keeps
        /// its state.
        /// </summary>
        private void CompleteTask(IActivityState state, IUnitOfWorkFactory unitOfWork, global::Octopus.Core.Model.Task task, ActivityElement originalLog)
        {
            var locked = false;
            var key = task.ConcurrencyTag;
            try
            {
                Monitor.Enter(GetLock(task), ref locked);
                unitOfWork.InSession(session =>
                {
                    task = session.Load<global::Octopus.Core.Model.Task>(task.Id);
                    session.Advanced.Refresh(task);

                    if (task.State == TaskState.Running)
                        task.State = TaskState.Success;
                    // The same timestamp is used for both completion and last update.
                    task.CompletedTime = task.LastUpdatedTime = DateTime.UtcNow;

                    // The final log is saved before the error check, which changes only task
                    // fields.
                    SerializeActivityLog(state, session, task, originalLog);

                    if (state.Error != null)
                    {
                        var ex = state.Error.GetRootError();
                        task.State = ex is System.Threading.Tasks.TaskCanceledException ? TaskState.Cancelled : TaskState.Failed;
                        task.ErrorMessage = state.Error.GetErrorSummary();
                    }
                });
            }
            finally
            {
                // Runs in the finally block, so the tag is dropped even if the session work
                // throws; it happens before the task lock is released.
                var locked2 = false;
                try
                {
                    Monitor.Enter(currentlyRunningConcurrencyTags, ref locked2);
                    currentlyRunningConcurrencyTags.Remove(key);
                }
                finally
                {
                    if (locked2)
                        Monitor.Exit(currentlyRunningConcurrencyTags);
                }
                if (locked)
                    Monitor.Exit(GetLock(task));
            }
        }

        private ActivityElement GetExistingLog(global::Octopus.Core.Model.Task task)
        {
            // Returns null when the task has no log attachment yet.
            return unitOfWork.InSession(session =>
            {
                var attachment = session.Advanced.DocumentStore.DatabaseCommands.GetAttachment(task.LogFileAttachmentKey);
                if (attachment != null)
                    return ActivitySerializer.Deserialize(attachment.Data());

                return null;
            });
        }

        /// <summary>
        /// Serializes the state together with the earlier log to XML in memory and stores it under
        /// the task's attachment key, recording the byte size on the task.
        /// </summary>
        static void SerializeActivityLog(IActivityState state, IDocumentSession session, global::Octopus.Core.Model.Task task, ActivityElement originalLog)
        {
            // Store the log in the database
            using (var stream = new MemoryStream())
            {
                ActivitySerializer.Serialize(state, stream, originalLog);
                // The size is read before rewinding; it equals the full serialized length.
                var size = stream.Length;
                task.LogFileAttachmentSize = size;
                // Rewinds so the attachment upload reads the serialized bytes from the start
                // instead of from the end of the stream.
                stream.Seek(0, SeekOrigin.Begin);
                var headers = new RavenJObject();
                headers.Add("ContentType", new RavenJValue("text/xml"));
                session.Advanced.DocumentStore.DatabaseCommands.PutAttachment(task.LogFileAttachmentKey, null, stream, headers);
            }
        }
    }
}

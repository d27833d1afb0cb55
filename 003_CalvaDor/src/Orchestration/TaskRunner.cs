#region

using System;
using System.Collections.Generic;
using Octopus.Platform.Deployment.Logging;
using Octopus.Platform.Deployment.Messages;
using Octopus.Platform.Deployment.Messages.ServerTasks;
using Octopus.Platform.Diagnostics;
using Octopus.Platform.Documents.Model.ServerTasks;
using Pipefish.Core;
using Pipefish.Hosting;

#endregion

namespace CalvaDor.Orchestration
{
    public class TaskRunner : ITaskRunner
    {
        /// <summary>
        /// Maps a task name to a factory building the message that starts it; names are unique, one
        /// factory each.
        /// </summary>
        readonly Dictionary<string, Func<ServerTask, LoggerReference, ICorrelatedMessage>> messageBuilders = new Dictionary<string, Func<ServerTask, LoggerReference, ICorrelatedMessage>>();
        readonly IActivitySpace activitySpace;
        readonly ILog log;

        public TaskRunner(IActivitySpace activitySpace, ILog log)
        {
            this.activitySpace = activitySpace;
            this.log = log;
        }

        public void RegisterTask(string name, Func<ServerTask, LoggerReference, ICorrelatedMessage> initiateMessageConstructor)
        {
            // Dictionary.Add throws on a name already registered, so each task name can be
            // registered only once.
            messageBuilders.Add(name, initiateMessageConstructor);
        }

        public void Execute(ServerTask task)
        {
            log.VerboseFormat("Creating a message to start the task: {0}", task.Id);
            var messageToInitiateTask = CreateMessageToStartTask(task);
            // A null result also means no factory was registered for the task name.
            if (messageToInitiateTask == null) throw new InvalidOperationException("Message factory function returned null");

            log.VerboseFormat("Sending task to controller: {0}", task.Id);
            activitySpace.AnonymousDispatchLocal(new StartTaskCommand(messageToInitiateTask.Logger, task.Id, messageToInitiateTask));
        }

        private ICorrelatedMessage CreateMessageToStartTask(ServerTask task)
        {
            // All orchestration tasks are initiated with a command message, and as such need
            // a logger reference so they can send progress back to the client

            var logger = LoggerReference.CreateNew(activitySpace.Name, task.Id);
            // Note: We log the taks description before we actually create the process that will run the message
            // to preserve the order of logs. 
            activitySpace.AnonymousSend(new ActorId("Octopus.Logger", activitySpace.Name),
                new ProgressMessageEvent(logger.CorrelationId, ProgressMessageCategory.Info, 0, task.Description));

            // An unknown task name yields null rather than throwing here; Execute turns that into
            // an InvalidOperationException.
            Func<ServerTask, LoggerReference, ICorrelatedMessage> builder;
            return messageBuilders.TryGetValue(task.Name, out builder) ? builder(task, logger) : null;
        }
    }
}

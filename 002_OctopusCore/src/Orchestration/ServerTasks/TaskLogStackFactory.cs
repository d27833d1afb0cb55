/*
 * Resolves the task log for the current log scope. PeekTaskLog uses the innermost scope's
 * correlation id and PeekRootTaskLog the root's, and both fetch the log from the factory. Either
 * one throws if no scope has been begun in this flow.
 */
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.Orchestration.ServerTasks
{
    public class TaskLogStackFactory : ITaskLogStackFactory
    {
        readonly ITaskLogStack taskLogStack;
        readonly ITaskLogFactory taskLogFactory;

        public TaskLogStackFactory(ITaskLogStack taskLogStack, ITaskLogFactory taskLogFactory)
        {
            this.taskLogStack = taskLogStack;
            this.taskLogFactory = taskLogFactory;
        }

        public ITaskLog PeekTaskLog()
        {
            var correlationId = taskLogStack.Peek().CorrelationId;
            var taskLog = taskLogFactory.Get(correlationId);
            return taskLog;
        }

        public ITaskLog PeekRootTaskLog()
        {
            var correlationId = taskLogStack.Peek().Root.CorrelationId;
            var taskLog = taskLogFactory.Get(correlationId);
            return taskLog;
        }
    }
}

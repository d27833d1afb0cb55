/*
 * Writes runbook history migration progress into the task log as nested blocks. Each
 * AddRunbookBlock opens a block under the log from PeekTaskLog and pushes it, AddLogMessage writes
 * into the newest block, and FinishRunbookBlock pops and finishes it, so calls must pair up.
 */
using System.Collections.Generic;
using Octopus.Core.Orchestration.ServerTasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.Features.Runbooks
{
    public class MigrateGitRunbooksTaskLogService(ITaskLogStackFactory taskLogStackFactory, ITaskLogFactory taskLogFactory)
        : IMigrateGitRunbooksTaskLogService
    {
        private readonly Stack<ITaskLog> taskLogStack = new();

        public void AddRunbookBlock(string runbookName)
        {
            var block = taskLogFactory.CreateBlock(taskLogStackFactory.PeekTaskLog(), $"Migrating Runbook History for {runbookName}");
            taskLogStack.Push(block);
        }

        /// <summary>
        /// Peek on an empty stack throws InvalidOperationException, so a message sent before any
        /// AddRunbookBlock fails.
        /// </summary>
        public void AddLogMessage(string message) => taskLogStack.Peek().Info(message);

        public void FinishRunbookBlock()
        {
            var block = taskLogStack.Pop();
            taskLogFactory.Finish(block);
        }
    }
}

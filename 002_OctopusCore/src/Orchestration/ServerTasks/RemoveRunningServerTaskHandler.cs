/*
 * Removes a task's entry from the running-task lookup on every node once that task is requeued,
 * succeeds, fails or is cancelled. Each of the four Handle methods does the same thing: it passes
 * the event's TaskId to TryRemove and discards the out value. Whether the entry existed is
 * ignored, and the cancellation token is not used.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ServerTasks.MessageContracts;
using Octopus.Core.Tasks;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Orchestration.ServerTasks
{
    public class RemoveRunningServerTaskHandler :
        IEventuallyHandleEventOnEveryNode<ServerTaskRequeuedEvent>,
        IEventuallyHandleEventOnEveryNode<ServerTaskSucceededEvent>,
        IEventuallyHandleEventOnEveryNode<ServerTaskFailedEvent>,
        IEventuallyHandleEventOnEveryNode<ServerTaskCancelledEvent>
    {
        /// <summary>
        /// This is the only state the handler holds. It is shared with whatever else reads or adds
        /// running tasks through this lookup.
        /// </summary>
        readonly IRunningTaskLookup runningTaskLookup;

        public RemoveRunningServerTaskHandler(IRunningTaskLookup runningTaskLookup)
        {
            this.runningTaskLookup = runningTaskLookup;
        }

        public async Task Handle(ServerTaskRequeuedEvent e, CancellationToken cancellationToken)
        {
            // Awaiting an already completed task only satisfies the async signature. The removal
            // below still runs synchronously on the calling thread.
            await Task.CompletedTask;

            runningTaskLookup.TryRemove(e.TaskId, out _);
        }

        public async Task Handle(ServerTaskSucceededEvent e, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;

            runningTaskLookup.TryRemove(e.TaskId, out _);
        }

        public async Task Handle(ServerTaskFailedEvent e, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;

            runningTaskLookup.TryRemove(e.TaskId, out _);
        }

        public async Task Handle(ServerTaskCancelledEvent e, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;

            runningTaskLookup.TryRemove(e.TaskId, out _);
        }
    }
}

using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Orchestration;
using Octopus.Core.Resources.Tasks.Events;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Orchestration.Events.Rules.WhenATaskIsQueued
{
    /// <summary>
    /// When a task is queued we are going to release the server tasks queue pop loop so it pops the task off the
    /// queue immediately instead of after the idle poll period elapses. Because events are handled on every node,
    /// the node running the queue pop loop will be pulsed.
    /// </summary>
    public class TaskQueueWillPopRule : IEventuallyHandleEventOnEveryNode<TaskQueuedEvent>
    {
        readonly IBlockingThreadCoordinator blockingThreadCoordinator;

        public TaskQueueWillPopRule(IBlockingThreadCoordinator blockingThreadCoordinator)
        {
            this.blockingThreadCoordinator = blockingThreadCoordinator;
        }

        public async Task Handle(TaskQueuedEvent e, CancellationToken cancellationToken)
        {
            // "ServerTaskQueue" has to match the name the queue pop loop waits on, or this pulse
            // wakes nothing. Every node handles the event, so only the node running that loop is
            // actually woken.
            await Task.Run(() => blockingThreadCoordinator.Pulse("ServerTaskQueue"),
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }
}

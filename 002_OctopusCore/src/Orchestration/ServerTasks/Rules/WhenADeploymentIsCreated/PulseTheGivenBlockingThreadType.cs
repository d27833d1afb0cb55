/*
 * Wakes whatever waits on a blocking-thread coordinator key when a runbook run is created or a
 * space is deleted. A runbook run pulses the thread type its event names. Space deletion always
 * pulses the "ServerTaskQueue" key.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Resources.Spaces.Events;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Orchestration.ServerTasks.Rules.WhenADeploymentIsCreated
{
    public class PulseTheGivenBlockingThreadType : IHandleEvent<RunbookRunCreatedEvent>, IHandleEvent<SpaceDeletedEvent>
    {
        private readonly IBlockingThreadCoordinator blockingThreadCoordinator;

        public PulseTheGivenBlockingThreadType(IBlockingThreadCoordinator blockingThreadCoordinator)
        {
            this.blockingThreadCoordinator = blockingThreadCoordinator;
        }


        public async Task Handle(RunbookRunCreatedEvent e, CancellationToken cancellationToken)
        {
            await Pulse(e.BlockingThreadType, cancellationToken);
        }

        public async Task Handle(SpaceDeletedEvent e, CancellationToken cancellationToken)
        {
            await Pulse("ServerTaskQueue", cancellationToken);
        }


        /// <summary>
        /// The cancellation token is discarded because Pulse takes none. The awaited completed task
        /// keeps the method async without adding real waiting.
        /// </summary>
        private async Task Pulse(string blockingThreadType, CancellationToken _)
        {
            // Use the asynchronous API to enable async stack traces, since we do not call any other asynchronous API
            blockingThreadCoordinator.Pulse(blockingThreadType);
            await Task.CompletedTask;
        }
    }
}

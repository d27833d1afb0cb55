/*
 * Applies a scheduler on/off change on the node that receives the event. A missing job name starts
 * or stops the whole scheduler; otherwise only the named job's IsEnabled flag changes. Either way
 * it then pulses the coordinator with the event's key, so anything waiting on that key can
 * continue.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ScheduledJobs.MessageContracts;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Orchestration;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ScheduledJobs.Rules.WhenSchedulerConfigurationModified
{
    public class SchedulerIsReconfigured :
        IEventuallyHandleEventOnEveryNode<SchedulerConfigurationModifiedEvent>
    {
        readonly IScheduler scheduler;
        readonly IBlockingThreadCoordinator coordinator;

        public SchedulerIsReconfigured(IScheduler scheduler, IBlockingThreadCoordinator coordinator)
        {
            this.scheduler = scheduler;
            this.coordinator = coordinator;
        }

        public async Task Handle(SchedulerConfigurationModifiedEvent e, CancellationToken cancellationToken)
        {
#pragma warning disable VSTHRD103 // Call async methods when in an async method
            // All of the handler's work is synchronous, so this await gives the async method
            // something to await.
            await Task.CompletedTask;
#pragma warning restore VSTHRD103 // Call async methods when in an async method

            // A null name and an empty name both mean all jobs.
            if (string.IsNullOrEmpty(e.JobName))
            {
                if (e.IsEnabled)
                    scheduler.Start();
                else
                    scheduler.Stop();

                coordinator.Pulse(e.CoordinatorKey);
            }
            else
            {
                scheduler.GetJob(e.JobName).IsEnabled = e.IsEnabled;
                coordinator.Pulse(e.CoordinatorKey);
            }
        }
    }
}

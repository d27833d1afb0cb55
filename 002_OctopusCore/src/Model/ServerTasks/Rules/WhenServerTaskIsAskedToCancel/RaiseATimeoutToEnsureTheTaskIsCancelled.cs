/*
 * When a server task starts cancelling, schedules an EnsureTaskIsCancelledCommand for delivery
 * after the configured timeout. EnsureTaskIsCancelledCommandHandler can then mark the task
 * cancelled if it is still Cancelling. Only tasks that have a space and run on the V2Resilient
 * execution pipeline get the timeout; others return without sending.
 */
using System.Threading;
using NodaTime;
using Octopus.Core.Features.ServerTasks.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.ExecutionsV2.Infrastructure;
using Octopus.Core.MessageContracts.ServiceBus;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.ServiceBus.Abstractions;
using System.Threading.Tasks;

namespace Octopus.Core.Model.ServerTasks.Rules.WhenServerTaskIsAskedToCancel
{
    public class RaiseATimeoutToEnsureTheTaskIsCancelled : IHandleDomainEvent<ServerTaskCancellingDomainEvent>
    {
        
        
        readonly ICoreServiceBus coreServiceBus;
        readonly IClock clock;
        readonly EnsureTaskCancelledTimeoutProvider ensureTaskCancelledTimeoutProvider;

        public RaiseATimeoutToEnsureTheTaskIsCancelled(
            ICoreServiceBus coreServiceBus,
            IClock clock, 
            EnsureTaskCancelledTimeoutProvider ensureTaskCancelledTimeoutProvider)
        {
            this.coreServiceBus = coreServiceBus;
            this.clock = clock;
            this.ensureTaskCancelledTimeoutProvider = ensureTaskCancelledTimeoutProvider;
        }
        
        public async Task Handle(ServerTaskCancellingDomainEvent serverTaskCancellingEvent, CancellationToken cancellationToken)
        {
            if (serverTaskCancellingEvent.ServerTask.SpaceId == null) return;
            if (serverTaskCancellingEvent.ServerTask.ExecutionPipeline is ExecutionPipeline.V2Resilient)
            {
                // Raise a timeout, so that we can ensure the task is cancelled in 5 mins,
                // even if we don't get a successful confirmation back from the ProcessExecutionRResource
                // that it is cancelled
                var cancellationTimeout = new EnsureTaskIsCancelledCommand(serverTaskCancellingEvent.ServerTask.Id.ToServerTaskId(), clock.GetCurrentInstant());
                // The delay comes from the provider: 300 seconds unless the environment variable
                // overrides it.
                var delayedCommand = new DelayedCommand(cancellationTimeout,ensureTaskCancelledTimeoutProvider.CancellationTimeout);
                await coreServiceBus.Send(delayedCommand, cancellationToken);
            }
        }
    }
}

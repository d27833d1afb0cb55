/*
 * Publishes one generic completed message on the core service bus when a server task succeeds,
 * fails or is cancelled, but only for tasks run on the V2Resilient execution pipeline. All three
 * handlers pass the task to one shared helper, so the filter, the space check and the message
 * shape are identical across outcomes. Timed-out tasks are not subscribed to here.
 */
using Octopus.Core.ExecutionsV2.Infrastructure;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.MessageContracts.ServiceBus;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.AntiCorruptionLayer.ServerTasks;

public class WhenAServerTaskCompletesRaiseExecutionsEvent :
    IHandleDomainEvent<ServerTaskSucceededDomainEvent>,
    IHandleDomainEvent<ServerTaskFailedDomainEvent>,
    IHandleDomainEvent<ServerTaskCancelledDomainEvent>
{
    private readonly ICoreServiceBus coreServiceBus;

    public WhenAServerTaskCompletesRaiseExecutionsEvent(ICoreServiceBus coreServiceBus)
    {
        this.coreServiceBus = coreServiceBus;
    }

    public async Task Handle(ServerTaskSucceededDomainEvent domainEvent, CancellationToken cancellationToken)
    {
        await RaiseExecutionsEvent(domainEvent.ServerTask, cancellationToken);
    }

    public async Task Handle(ServerTaskFailedDomainEvent domainEvent, CancellationToken cancellationToken)
    {
        await RaiseExecutionsEvent(domainEvent.ServerTask, cancellationToken);
    }

    public async Task Handle(ServerTaskCancelledDomainEvent domainEvent, CancellationToken cancellationToken)
    {
        await RaiseExecutionsEvent(domainEvent.ServerTask, cancellationToken);
    }

    private async Task RaiseExecutionsEvent(ServerTask serverTask, CancellationToken cancellationToken)
    {
        // Tasks on any other pipeline return before the space check, so a non-V2 task with no
        // space never throws.
        if (serverTask.ExecutionPipeline is not ExecutionPipeline.V2Resilient)
        {
            return;
        }
        
        var serverTaskId = serverTask.Id.ToServerTaskId();
        
        // A V2 task without a space id throws instead of publishing, and the exception propagates
        // out of Handle.
        var spaceId = serverTask.SpaceId ?? throw new ArgumentNullException($"Server task {serverTaskId} was expected to have a space");
        
        var message = new ServerTaskCompletedEvent(serverTaskId, spaceId);

        await coreServiceBus.Publish(message, cancellationToken);
    }
}

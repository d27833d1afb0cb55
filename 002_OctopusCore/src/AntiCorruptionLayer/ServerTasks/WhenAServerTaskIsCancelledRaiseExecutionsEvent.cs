/*
 * Publishes a cancellation-specific bus message when a server task on the V2Resilient pipeline
 * reaches the cancelled state, and ignores tasks on other pipelines. It applies the same checks as
 * the generic completed handler but sends a different message type carrying the same server task
 * id and space id.
 */
using Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAChildDeploymentIsCompleted;
using Octopus.Core.ExecutionsV2.Infrastructure;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.MessageContracts.ServiceBus;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.AntiCorruptionLayer.ServerTasks;

public class WhenAServerTaskIsCancelledRaiseExecutionsEvent :
    IHandleDomainEvent<ServerTaskCancelledDomainEvent>
{
    private readonly ICoreServiceBus coreServiceBus;

    public WhenAServerTaskIsCancelledRaiseExecutionsEvent(ICoreServiceBus coreServiceBus)
    {
        this.coreServiceBus = coreServiceBus;
    }

    public async Task Handle(ServerTaskCancelledDomainEvent domainEvent, CancellationToken cancellationToken)
    {
        var serverTask = domainEvent.ServerTask;
        if (serverTask.ExecutionPipeline is not ExecutionPipeline.V2Resilient)
        {
            return;
        }
        
        var serverTaskId = serverTask.Id.ToServerTaskId();
        
        // The space check comes after the pipeline filter, so only V2 tasks missing a space throw.
        var spaceId = serverTask.SpaceId ?? throw new ArgumentNullException($"Server task {serverTaskId} was expected to have a space");
        
        var message = new ServerTaskCancelledServiceBusEvent(serverTaskId, spaceId);

        await coreServiceBus.Publish(message, cancellationToken);
    }
}

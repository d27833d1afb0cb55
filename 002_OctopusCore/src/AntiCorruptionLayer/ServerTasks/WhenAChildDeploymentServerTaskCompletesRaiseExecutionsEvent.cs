/*
 * Turns four final outcomes of a server task (succeeded, failed, cancelled, timed out) into a
 * matching child-deployment message on the core service bus. Each handler passes the domain event
 * to the injected child-deployment event service, which builds the message. When the service
 * returns null, the handler stops and nothing is published. The class holds no state beyond the
 * two injected services. Each handler awaits the built message before publishing, so a failure
 * while building it means no publish.
 */
using Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAChildDeploymentIsCompleted;
using Octopus.Core.ExecutionsV2.Infrastructure;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.ServerTasks;

namespace Octopus.Core.AntiCorruptionLayer.ServerTasks;

public class WhenAChildDeploymentServerTaskCompletesRaiseExecutionsEvent :
    IHandleDomainEvent<ServerTaskSucceededDomainEvent>,
    IHandleDomainEvent<ServerTaskFailedDomainEvent>,
    IHandleDomainEvent<ServerTaskCancelledDomainEvent>,
    IHandleDomainEvent<ServerTaskTimedOutDomainEvent>
{
    readonly IChildDeploymentCompletedEventService childDeploymentCompletedEventService;
    readonly ICoreServiceBus coreServiceBus;

    public WhenAChildDeploymentServerTaskCompletesRaiseExecutionsEvent(IChildDeploymentCompletedEventService childDeploymentCompletedEventService, ICoreServiceBus coreServiceBus)
    {
        this.childDeploymentCompletedEventService = childDeploymentCompletedEventService;
        this.coreServiceBus = coreServiceBus;
    }

    public async Task Handle(ServerTaskSucceededDomainEvent domainEvent, CancellationToken cancellationToken)
    {
        // The handler applies no filter of its own, so whether a message exists at all depends
        // entirely on this call's result.
        var childDeploymentSucceededEvent = await childDeploymentCompletedEventService.CreateChildDeploymentSucceededEvent(domainEvent, cancellationToken);

        // Null is the only way to skip publishing, and the same check guards all four handlers.
        if (childDeploymentSucceededEvent == null)
        {
            return;
        }

        await coreServiceBus.Publish(childDeploymentSucceededEvent, cancellationToken);
    }

    public async Task Handle(ServerTaskFailedDomainEvent domainEvent, CancellationToken cancellationToken)
    {
        var childDeploymentFailedEvent = await childDeploymentCompletedEventService.CreateChildDeploymentFailedEvent(domainEvent, cancellationToken);

        if (childDeploymentFailedEvent == null)
        {
            return;
        }

        await coreServiceBus.Publish(childDeploymentFailedEvent, cancellationToken);
    }

    public async Task Handle(ServerTaskCancelledDomainEvent domainEvent, CancellationToken cancellationToken)
    {
        var childDeploymentCancelledEvent = await childDeploymentCompletedEventService.CreateChildDeploymentCancelledEvent(domainEvent, cancellationToken);

        if (childDeploymentCancelledEvent == null)
        {
            return;
        }

        await coreServiceBus.Publish(childDeploymentCancelledEvent, cancellationToken);
    }

    public async Task Handle(ServerTaskTimedOutDomainEvent domainEvent, CancellationToken cancellationToken)
    {
        // Timed-out tasks are handled here as well, which the general completed-task handler in
        // this folder does not subscribe to.
        var childDeploymentTimedOutEvent = await childDeploymentCompletedEventService.CreateChildDeploymentTimedOutEvent(domainEvent, cancellationToken);

        if (childDeploymentTimedOutEvent == null)
        {
            return;
        }

        await coreServiceBus.Publish(childDeploymentTimedOutEvent, cancellationToken);
    }
}

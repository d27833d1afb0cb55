/*
 * On a server task being queued, pulses the "ServerTaskQueue" key of the blocking-thread
 * coordinator. The event can arrive through the mediator or through NServiceBus on the
 * MessageBusEndpoint. The explicit bus handler forwards to the public Handle with the context's
 * cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ServerTasks.MessageContracts;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Orchestration.ServerTasks.Rules.WhenAServerTaskIsQueued;

[Endpoint("MessageBusEndpoint")]
public class EncourageOctopusToRunTheTask : IEventuallyHandleEvent<ServerTaskQueuedEvent>, NServiceBus.IHandleMessages<ServerTaskQueuedEvent>
{
    readonly IBlockingThreadCoordinator blockingThreadCoordinator;

    public EncourageOctopusToRunTheTask(IBlockingThreadCoordinator blockingThreadCoordinator)
    {
        this.blockingThreadCoordinator = blockingThreadCoordinator;
    }

    Task NServiceBus.IHandleMessages<ServerTaskQueuedEvent>.Handle(ServerTaskQueuedEvent message, NServiceBus.IMessageHandlerContext context) => Handle(message, context.CancellationToken);

    public async Task Handle(ServerTaskQueuedEvent e, CancellationToken cancellationToken)
    {
        await Task.CompletedTask; // Use the asynchronous API to enable async stack traces, since we do not call any other asynchronous API
        // The event's contents are not read, so every queued task triggers the same pulse.
        blockingThreadCoordinator.Pulse("ServerTaskQueue");
    }
}

/*
 * On server task completion, pulses the "ServerTaskQueue" key of the blocking-thread coordinator.
 * The event can arrive through the in-process mediator or through NServiceBus on the CoreEndpoint.
 * The bus entry point forwards to the same Handle with the message context's cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.MessageContracts.ServiceBus;
using CalvaDor.Extensibility.Mediator;
using IMediatorHandle = CalvaDor.Extensibility.Mediator.IEventuallyHandleEvent<Octopus.Core.MessageContracts.ServiceBus.ServerTaskCompletedEvent>;
using IServiceBusHandle = NServiceBus.IHandleMessages<Octopus.Core.MessageContracts.ServiceBus.ServerTaskCompletedEvent>;

namespace Octopus.Core.Orchestration.ServerTasks.Rules.WhenAResilientlyExecutedServerTaskCompletes;

[Endpoint("CoreEndpoint")]
public class EncourageOctopusToRunTheTask :
    IMediatorHandle,
    IServiceBusHandle
{
    readonly IBlockingThreadCoordinator blockingThreadCoordinator;

    public EncourageOctopusToRunTheTask(IBlockingThreadCoordinator blockingThreadCoordinator)
    {
        this.blockingThreadCoordinator = blockingThreadCoordinator;
    }

    Task IServiceBusHandle.Handle(ServerTaskCompletedEvent message, NServiceBus.IMessageHandlerContext context) => Handle(message, context.CancellationToken);

    /// <summary>
    /// The event's contents are not read, so every completion triggers the same pulse.
    /// </summary>
    public Task Handle(ServerTaskCompletedEvent _, CancellationToken cancellationToken)
    {
        blockingThreadCoordinator.Pulse("ServerTaskQueue");
        return Task.CompletedTask;
    }
}

/*
 * Bridges the bus event for an executed target discovery into the in-process mediator. Each field
 * of the bus event is copied into a TargetDiscoveryExecutedEvent, which is published through
 * IMediator with the message's cancellation token, inside a tracing activity linked through the
 * message headers.
 */
using NServiceBus;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Resources.Machines.Events;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.DeploymentTargetDiscovery;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenDeploymentTargetDiscoveryIsExecuted;

/// <summary>
/// This handler RaiseTargetDiscoveryExecutedEvent handles a TargetDiscoveryExecutedServiceBusEvent and raises
/// a corresponding TargetDiscoveryExecutedEvent in Core
/// </summary>
[Endpoint("CoreEndpoint")]
public class RaiseTargetDiscoveryExecutedEvent(IMediator mediator) : IHandleMessages<TargetDiscoveryExecutedServiceBusEvent>
{
    private readonly IMediator mediator = mediator;

    public async Task Handle(TargetDiscoveryExecutedServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle TargetDiscoveryExecutedServiceBusEvent");
        // DeploymentId and RunbookRunId are both copied as given, and this handler does not check
        // which of them is set.
        await mediator.Publish(new TargetDiscoveryExecutedEvent(
            fact.DeploymentId,
            fact.RunbookRunId,
            fact.ActionHandlerDeploymentTargetTypeId,
            fact.ActionType,
            fact.AuthenticationType,
            fact.AuthenticationMethod,
            fact.UserId), context.CancellationToken);
    }
}

/*
 * Handles a deployment-cancelled service bus event on the core endpoint by republishing it
 * in-process through the mediator as a Cancelled DeploymentEvent carrying the deployment id and
 * server task correlation id. Two tracing activities wrap the work. One is linked from the message
 * headers. The other is a root activity rebuilt from trace headers and the event's execution
 * identifiers, and the publish runs inside it.
 */
using System;
using System.Collections.Generic;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using Octopus.Core.Infrastructure.ServiceBus;
using System.Threading.Tasks;
using NServiceBus;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenADeploymentIsCancelled;

[Endpoint("CoreEndpoint")]
public class RaiseADeploymentCanceledDeploymentEvent : IHandleMessages<DeploymentCancelledServiceBusEvent>
{
    readonly IMediator mediator;
    
    public RaiseADeploymentCanceledDeploymentEvent(IMediator mediator)
    {
        this.mediator = mediator;
    }

    public async Task Handle(DeploymentCancelledServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders, 
            "Handle DeploymentCancelledServiceBusEvent");
        
        // GetValueOrDefault yields null when the trace or span header is absent, so those values
        // are passed through as null rather than throwing.
        using(ProcessExecutionActivitySource.StartNewRootActivity(
            context.MessageHeaders.GetValueOrDefault("ProcessExecutionTraceId"),
            context.MessageHeaders.GetValueOrDefault("ProcessExecutionSpanId"),
            fact.CreatedAt,
            fact.ProcessExecutionId,
            fact.ServerTaskId,
            ExecutionPipeline.V2Resilient))
        {
            // Publishing inside the using block keeps the root activity open for the whole
            // mediator call.
            await mediator.Publish(new DeploymentEvent(DeploymentEventType.Cancelled, fact.DeploymentId, fact.ServerTaskCorrelationId), context.CancellationToken);
        }
    }
}

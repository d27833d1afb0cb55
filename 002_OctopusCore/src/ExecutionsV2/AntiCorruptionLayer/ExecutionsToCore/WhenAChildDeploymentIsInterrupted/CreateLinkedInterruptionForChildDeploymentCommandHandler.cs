/*
 * Handles the command asking for a linked interruption on a parent deployment's task. It hands the
 * work to the linked-interruption service and publishes the event that service returns. The
 * activity is started first, so the service call runs under a trace linked to the incoming message
 * headers.
 */
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;
using NServiceBus;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAChildDeploymentIsInterrupted;

[Endpoint("CoreEndpoint")]
public class CreateLinkedInterruptionForChildDeploymentCommandHandler : IHandleMessages<CreateLinkedInterruptionForChildDeploymentCommand>
{
    readonly ILinkedInterruptionForChildDeploymentService interruptionForChildDeploymentService;

    public CreateLinkedInterruptionForChildDeploymentCommandHandler(ILinkedInterruptionForChildDeploymentService interruptionForChildDeploymentService)
    {
        this.interruptionForChildDeploymentService = interruptionForChildDeploymentService;
    }

    public async Task Handle(CreateLinkedInterruptionForChildDeploymentCommand message, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle CreateLinkedInterruptionForChildDeploymentCommand");

        var result = await interruptionForChildDeploymentService.CreateInterruption(message, context.CancellationToken);
        // Publishing happens only after the service call completes; if that call throws, no event
        // is published and the exception propagates to NServiceBus.
        await context.Publish(result);
    }
}

/*
 * Handles a request to create a child deployment by passing it to the creation service and
 * publishing the outcome event the service returns. The creation and the publish both run inside a
 * tracing activity linked to the incoming message headers. Any exception from the service becomes
 * a failure event carrying the request's external id, space id, parent server task id and the
 * exception message, so the handler publishes an outcome instead of throwing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;
using Octopus.Time;
using NServiceBus;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAChildDeploymentIsRequested
{
    [Endpoint("CoreEndpoint")]
    public class CreateChildDeploymentCommandHandler : IHandleMessages<CreateChildDeploymentCommand>
    {
        readonly ICreateAChildDeploymentService createAChildDeploymentService;

        public CreateChildDeploymentCommandHandler(ICreateAChildDeploymentService createAChildDeploymentService)
        {
            this.createAChildDeploymentService = createAChildDeploymentService;
        }

        public async Task Handle(CreateChildDeploymentCommand message, IMessageHandlerContext context)
        {
            // The using declaration disposes the activity only when Handle returns, so the span
            // covers both the creation and the publish.
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle CreateChildDeploymentCommand");
            var outcome = await HandleInternal(message, context.CancellationToken);
            await context.Publish(outcome);
        }

        async Task<IChildDeploymentCreationOutcomeServiceBusEvent> HandleInternal(CreateChildDeploymentCommand message, CancellationToken cancellationToken)
        {
            // Catching every exception also turns a cancellation during creation into a published
            // failure event.
            try
            {
                return await createAChildDeploymentService.CreateDeployment(message, cancellationToken);
            }
            catch (Exception ex)
            {
                return new ChildDeploymentCreationFailedServiceBusEvent(message.ExternalId, message.SpaceId, message.ParentServerTaskId, ex.Message);
            }
        }
    }
}

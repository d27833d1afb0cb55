/*
 * Reacts to deployment events and, when a deployment is canceled or timed out, publishes a
 * child-deployment-interrupted message on the core service bus. Handle filters by event type, then
 * PublishEvent asks the event service to build the message for that deployment id and publishes
 * what it returns. When the service returns null, nothing is sent and the handler completes
 * normally.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAChildDeploymentIsInterrupted;
using Octopus.Core.ExecutionsV2.Infrastructure;
using Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace Octopus.Core.Features.Deployments.Rules.WhenAChildDeploymentIsInterrupted
{
    public class PublishChildDeploymentInterruptedServiceBusEvent : IHandleEvent<DeploymentEvent>
    {
        private readonly ICoreServiceBus _coreServiceBus;
        private readonly IChildDeploymentInterruptedEventService _childDeploymentInterruptedEventService;

        public PublishChildDeploymentInterruptedServiceBusEvent(
            ICoreServiceBus coreServiceBus,
            IChildDeploymentInterruptedEventService childDeploymentInterruptedEventService)
        {
            _coreServiceBus = coreServiceBus;
            _childDeploymentInterruptedEventService = childDeploymentInterruptedEventService;
        }

        public async Task Handle(DeploymentEvent e, CancellationToken cancellationToken)
        {
            // Only Canceled and TimedOut lead to a publish; any other event type returns without
            // calling the event service or the bus.
            if (e.EventType == DeploymentEventType.Canceled ||
                e.EventType == DeploymentEventType.TimedOut)
            {
                await PublishEvent(e.DeploymentId, cancellationToken);
            }
        }

        private async Task PublishEvent(DeploymentId deploymentId, CancellationToken cancellationToken)
        {
            // The same cancellation token goes to both the event service and the bus, so a
            // cancelled handler can stop at either await.
            ChildDeploymentInterruptedServiceBusEvent interruptedEvent =
                await _childDeploymentInterruptedEventService.CreateEvent(deploymentId, cancellationToken);

            if (interruptedEvent == null)
                return;

            await _coreServiceBus.Publish(interruptedEvent, cancellationToken);
        }
    }
}

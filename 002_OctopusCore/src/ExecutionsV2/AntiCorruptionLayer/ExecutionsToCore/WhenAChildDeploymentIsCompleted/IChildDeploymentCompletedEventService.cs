/*
 * Maps each end state of a server task (cancelled, failed, succeeded or timed out) from its domain
 * event to the matching child-deployment service bus event. All four methods share one shape: they
 * take the domain event and a cancellation token, and they produce the service bus event
 * asynchronously.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAChildDeploymentIsCompleted;

public interface IChildDeploymentCompletedEventService
{
    Task<ChildDeploymentCancelledServiceBusEvent> CreateChildDeploymentCancelledEvent(
        ServerTaskCancelledDomainEvent serverTaskCancelledEvent,
        CancellationToken cancellationToken);

    Task<ChildDeploymentFailedServiceBusEvent> CreateChildDeploymentFailedEvent(
        ServerTaskFailedDomainEvent serverTaskFailedEvent,
        CancellationToken cancellationToken);

    Task<ChildDeploymentSucceededServiceBusEvent> CreateChildDeploymentSucceededEvent(
        ServerTaskSucceededDomainEvent serverTaskSucceededEvent,
        CancellationToken cancellationToken);

    Task<ChildDeploymentTimedOutServiceBusEvent> CreateChildDeploymentTimedOutEvent(
        ServerTaskTimedOutDomainEvent serverTaskTimedOutEvent,
        CancellationToken cancellationToken);
}

/*
 * Builds the service bus event for an interrupted child deployment, given only the deployment id.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAChildDeploymentIsInterrupted;

public interface IChildDeploymentInterruptedEventService
{
    Task<ChildDeploymentInterruptedServiceBusEvent> CreateEvent(
        DeploymentId deploymentId,
        CancellationToken cancellationToken);
}

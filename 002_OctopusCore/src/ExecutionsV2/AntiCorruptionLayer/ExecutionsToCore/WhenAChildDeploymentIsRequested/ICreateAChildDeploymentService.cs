/*
 * Handles a create-child-deployment command and returns an outcome event typed by interface, so
 * different creation outcomes can be returned.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAChildDeploymentIsRequested;

public interface ICreateAChildDeploymentService
{
    Task<IChildDeploymentCreationOutcomeServiceBusEvent> CreateDeployment(
        CreateChildDeploymentCommand message,
        CancellationToken cancellationToken);
}

/*
 * Handles a command to create a linked interruption for a child deployment. The result is
 * nullable, so callers must handle a null where no created event is returned.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAChildDeploymentIsInterrupted;

public interface ILinkedInterruptionForChildDeploymentService
{
    Task<LinkedInterruptionForChildDeploymentCreatedServiceBusEvent?> CreateInterruption(
        CreateLinkedInterruptionForChildDeploymentCommand message,
        CancellationToken cancellationToken);
}

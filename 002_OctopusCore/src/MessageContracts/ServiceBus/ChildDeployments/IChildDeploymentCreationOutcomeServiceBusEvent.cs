using CalvaDor.MessageContracts;

namespace Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;

/// <summary>
/// The answer to a create child deployment command: created, skipped, not to be deployed or
/// failed. Exactly one is published for each command.
/// </summary>
public interface IChildDeploymentCreationOutcomeServiceBusEvent : IEvent, IHaveExternalServerTaskId
{
}

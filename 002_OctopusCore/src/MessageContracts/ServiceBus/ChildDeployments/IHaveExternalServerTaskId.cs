using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;

/// <summary>
/// A message about a child deployment that carries the external id its parent asked for it
/// under, so the parent's step can tell its own child's messages from others.
/// </summary>
public interface IHaveExternalServerTaskId
{
    ExternalServerTaskId ExternalId { get; }
}

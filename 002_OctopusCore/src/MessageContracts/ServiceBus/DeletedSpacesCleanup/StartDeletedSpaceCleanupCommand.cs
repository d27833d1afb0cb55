using NServiceBus;

namespace Octopus.Core.MessageContracts.ServiceBus.DeletedSpacesCleanup;

/// <summary>
/// Asks the core endpoint to start cleaning up the spaces that are marked deleted; it carries
/// nothing, the handler finds those spaces itself.
/// </summary>
public class StartDeletedSpaceCleanupCommand : ICommand
{
}

using CalvaDor.MessageContracts.Diagnostics;
using NServiceBus;

namespace Octopus.Core.MessageContracts.ServiceBus.DeletedSpacesCleanup;

/// <summary>
/// Cancels the cleanup saga that the correlation id names; the saga stops after the space it is
/// cleaning.
/// </summary>
public class CancelDeletedSpaceCleanupCommand : ICommand
{
    public CancelDeletedSpaceCleanupCommand(CorrelationId correlationId)
    {
        CorrelationId = correlationId;
    }

    public CorrelationId CorrelationId { get; }
}

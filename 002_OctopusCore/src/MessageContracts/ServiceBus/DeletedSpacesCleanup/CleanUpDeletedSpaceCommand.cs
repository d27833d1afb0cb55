using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Spaces;
using NServiceBus;

namespace Octopus.Core.MessageContracts.ServiceBus.DeletedSpacesCleanup;

/// <summary>
/// Cleans up one deleted space for the cleanup saga that the correlation id names.
/// </summary>
public class CleanUpDeletedSpaceCommand : ICommand
{
    public CleanUpDeletedSpaceCommand(CorrelationId correlationId, SpaceId spaceId)
    {
        CorrelationId = correlationId;
        SpaceId = spaceId;
    }

    public CorrelationId CorrelationId { get; }
    public SpaceId SpaceId { get; }
}

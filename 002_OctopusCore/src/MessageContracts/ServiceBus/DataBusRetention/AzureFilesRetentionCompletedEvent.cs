using CalvaDor.MessageContracts;

namespace Octopus.Core.MessageContracts.ServiceBus.DataBusRetention;

/// <summary>
/// Nothing older than the cutoff remains in the Azure Files store.
/// </summary>
public class AzureFilesRetentionCompletedEvent : IEvent
{
    public AzureFilesRetentionCompletedEvent(DataBusRetentionJobId id)
    {
        Id = id;
    }

    public DataBusRetentionJobId Id { get; }
}

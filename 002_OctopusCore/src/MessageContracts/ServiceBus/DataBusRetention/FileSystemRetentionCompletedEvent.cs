using CalvaDor.MessageContracts;

namespace Octopus.Core.MessageContracts.ServiceBus.DataBusRetention;

/// <summary>
/// Nothing older than the cutoff remains in the FileSystem store.
/// </summary>
public class FileSystemRetentionCompletedEvent : IEvent
{
    public FileSystemRetentionCompletedEvent(DataBusRetentionJobId id)
    {
        Id = id;
    }

    public DataBusRetentionJobId Id { get; }
}

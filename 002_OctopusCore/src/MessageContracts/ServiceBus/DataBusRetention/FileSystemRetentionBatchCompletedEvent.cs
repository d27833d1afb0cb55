using CalvaDor.MessageContracts;

namespace Octopus.Core.MessageContracts.ServiceBus.DataBusRetention;

/// <summary>
/// One batch was deleted from the FileSystem store and more may remain.
/// </summary>
public class FileSystemRetentionBatchCompletedEvent : IEvent
{
    public FileSystemRetentionBatchCompletedEvent(DataBusRetentionJobId id)
    {
        Id = id;
    }

    public DataBusRetentionJobId Id { get; }
}

using NodaTime;
using NServiceBus;

namespace Octopus.Core.MessageContracts.ServiceBus.DataBusRetention;

/// <summary>
/// Deletes the next batch of data bus entries older than DeleteBefore from the FileSystem store,
/// spending at most BatchDuration on it.
/// </summary>
public class DeleteNextBatchFromFileSystemCommand : ICommand
{
    public DeleteNextBatchFromFileSystemCommand(DataBusRetentionJobId id, Instant deleteBefore, Duration batchDuration)
    {
        Id = id;
        DeleteBefore = deleteBefore;
        BatchDuration = batchDuration;
    }

    public DataBusRetentionJobId Id { get; }
    public Instant DeleteBefore { get; }
    public Duration BatchDuration { get; }
}

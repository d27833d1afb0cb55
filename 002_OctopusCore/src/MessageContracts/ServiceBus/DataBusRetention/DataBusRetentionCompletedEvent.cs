using CalvaDor.MessageContracts;
using NodaTime;

namespace Octopus.Core.MessageContracts.ServiceBus.DataBusRetention;

/// <summary>
/// Every configured store is clean; carries how many batches it took and how long.
/// </summary>
public class DataBusRetentionCompletedEvent : IEvent
{
    public DataBusRetentionCompletedEvent(DataBusRetentionJobId id, int batchesProcessed, Duration duration)
    {
        Id = id;
        BatchesProcessed = batchesProcessed;
        Duration = duration;
    }

    public DataBusRetentionJobId Id { get; }
    public int BatchesProcessed { get; }
    public Duration Duration { get; }
}

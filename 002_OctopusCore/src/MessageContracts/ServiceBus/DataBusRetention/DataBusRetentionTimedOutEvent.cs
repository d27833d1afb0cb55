using CalvaDor.MessageContracts;

namespace Octopus.Core.MessageContracts.ServiceBus.DataBusRetention;

/// <summary>
/// The retention job ran out of time before every store was clean.
/// </summary>
public class DataBusRetentionTimedOutEvent : IEvent
{
    public DataBusRetentionTimedOutEvent(DataBusRetentionJobId id, int batchesProcessed)
    {
        Id = id;
        BatchesProcessed = batchesProcessed;
    }

    public DataBusRetentionJobId Id { get; }
    public int BatchesProcessed { get; }
}

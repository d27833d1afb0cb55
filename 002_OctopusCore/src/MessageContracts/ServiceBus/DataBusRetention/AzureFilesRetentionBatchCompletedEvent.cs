using CalvaDor.MessageContracts;

namespace Octopus.Core.MessageContracts.ServiceBus.DataBusRetention;

/// <summary>
/// One batch was deleted from the Azure Files store and more may remain.
/// </summary>
public class AzureFilesRetentionBatchCompletedEvent : IEvent
{
    public AzureFilesRetentionBatchCompletedEvent(DataBusRetentionJobId id)
    {
        Id = id;
    }

    public DataBusRetentionJobId Id { get; }
}

using NodaTime;
using NServiceBus;

namespace Octopus.Core.MessageContracts.ServiceBus.DataBusRetention;

/// <summary>
/// Starts a data bus retention saga: delete what is older than DeleteBefore, one batch of at most
/// BatchDuration at a time, and give up after MaxJobDuration.
/// </summary>
public class InitiateDataBusRetentionCommand : ICommand
{
    public InitiateDataBusRetentionCommand(DataBusRetentionJobId id, Instant deleteBefore, Duration batchDuration, Duration maxJobDuration, bool includeAzureFiles)
    {
        Id = id;
        DeleteBefore = deleteBefore;
        BatchDuration = batchDuration;
        MaxJobDuration = maxJobDuration;
        IncludeAzureFiles = includeAzureFiles;
    }

    public DataBusRetentionJobId Id { get; }
    public Instant DeleteBefore { get; }
    public Duration BatchDuration { get; }
    public Duration MaxJobDuration { get; }

    /// <summary>
    /// Whether the Azure Files store is cleaned after the file system store.
    /// </summary>
    public bool IncludeAzureFiles { get; }
}

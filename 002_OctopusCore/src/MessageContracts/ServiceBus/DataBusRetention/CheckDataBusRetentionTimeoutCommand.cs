using NServiceBus;

namespace Octopus.Core.MessageContracts.ServiceBus.DataBusRetention;

/// <summary>
/// Sent delayed by the job's maximum duration, so the saga ends even when a batch never reports back.
/// </summary>
public class CheckDataBusRetentionTimeoutCommand : ICommand
{
    public CheckDataBusRetentionTimeoutCommand(DataBusRetentionJobId id)
    {
        Id = id;
    }

    public DataBusRetentionJobId Id { get; }
}

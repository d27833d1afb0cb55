using Octopus.TinyTypes;

namespace Octopus.Core.MessageContracts.ServiceBus.DataBusRetention;

/// <summary>
/// Identifies one run of the data bus retention saga; every message of that run carries it.
/// </summary>
public class DataBusRetentionJobId : GuidTinyType
{
    /// <summary>
    /// A new job gets a fresh id.
    /// </summary>
    public DataBusRetentionJobId() : this(Guid.NewGuid())
    {
    }

    public DataBusRetentionJobId(Guid value) : base(value)
    {
    }
}

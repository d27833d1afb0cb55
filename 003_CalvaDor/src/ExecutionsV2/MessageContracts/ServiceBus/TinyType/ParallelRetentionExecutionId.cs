using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of a parallel retention execution (stored as a uniqueidentifier).
/// </summary>
public class ParallelRetentionExecutionId : GuidTinyType
{
    public ParallelRetentionExecutionId(Guid value) : base(value)
    {
    }

    /// <summary>
    /// A new, unique id.
    /// </summary>
    public ParallelRetentionExecutionId() : base(Guid.NewGuid())
    {
    }
}

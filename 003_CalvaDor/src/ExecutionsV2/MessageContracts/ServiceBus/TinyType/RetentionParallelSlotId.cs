using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of one slot of a parallel retention execution (stored as a uniqueidentifier).
/// </summary>
public class RetentionParallelSlotId : GuidTinyType
{
    public RetentionParallelSlotId(Guid value) : base(value)
    {
    }

    /// <summary>
    /// A new, unique id.
    /// </summary>
    public RetentionParallelSlotId() : base(Guid.NewGuid())
    {
    }
}

using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of one slot of the parallel loop that runs a process execution's current steps (stored as a uniqueidentifier).
/// </summary>
public class StepsExecutionParallelSlotId : GuidTinyType
{
    public StepsExecutionParallelSlotId(Guid value) : base(value)
    {
    }

    /// <summary>
    /// A new, unique id.
    /// </summary>
    public StepsExecutionParallelSlotId() : base(Guid.NewGuid())
    {
    }
}

using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of the parallel loop that runs one machine execution per planned target (stored as a uniqueidentifier).
/// </summary>
public class ParallelMachineExecutionId : GuidTinyType
{
    public ParallelMachineExecutionId(Guid value) : base(value)
    {
    }

    /// <summary>
    /// A new, unique id.
    /// </summary>
    public ParallelMachineExecutionId() : base(Guid.NewGuid())
    {
    }
}

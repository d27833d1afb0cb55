using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of the parallel loop that runs a process execution's current steps (stored as a uniqueidentifier).
/// </summary>
public class CurrentlyExecutingStepsExecutionId : GuidTinyType
{
    public CurrentlyExecutingStepsExecutionId(Guid value) : base(value)
    {
    }

    /// <summary>
    /// A new, unique id.
    /// </summary>
    public CurrentlyExecutingStepsExecutionId() : base(Guid.NewGuid())
    {
    }
}

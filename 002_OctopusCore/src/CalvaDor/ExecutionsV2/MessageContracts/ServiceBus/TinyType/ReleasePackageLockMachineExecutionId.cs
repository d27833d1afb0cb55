using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of the execution that releases the package locks a task holds on one machine.
/// </summary>
public class ReleasePackageLockMachineExecutionId : GuidTinyType
{
    public ReleasePackageLockMachineExecutionId(Guid value) : base(value)
    {
    }

    /// <summary>
    /// A new, random id.
    /// </summary>
    public ReleasePackageLockMachineExecutionId() : base(Guid.NewGuid())
    {
    }
}

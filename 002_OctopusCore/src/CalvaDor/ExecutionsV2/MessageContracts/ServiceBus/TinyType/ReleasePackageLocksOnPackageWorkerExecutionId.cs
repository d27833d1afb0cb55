using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of the execution that releases the package locks a task holds on a package worker.
/// </summary>
public class ReleasePackageLocksOnPackageWorkerExecutionId : GuidTinyType
{
    public ReleasePackageLocksOnPackageWorkerExecutionId(Guid value) : base(value)
    {
    }

    /// <summary>
    /// A new, random id.
    /// </summary>
    public ReleasePackageLocksOnPackageWorkerExecutionId() : base(Guid.NewGuid())
    {
    }
}

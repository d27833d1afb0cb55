using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of the execution that releases the lease on a package worker once acquisition is done.
/// </summary>
public class DischargePackageWorkerExecutionId : GuidTinyType
{
    public DischargePackageWorkerExecutionId(Guid value) : base(value)
    {
    }

    /// <summary>
    /// A new, random id.
    /// </summary>
    public DischargePackageWorkerExecutionId() : base(Guid.NewGuid())
    {
    }
}

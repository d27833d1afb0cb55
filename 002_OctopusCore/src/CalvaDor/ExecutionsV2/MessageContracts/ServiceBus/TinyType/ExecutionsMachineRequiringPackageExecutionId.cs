using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of the execution that brings one dependency to one machine that requires it.
/// </summary>
public class ExecutionsMachineRequiringPackageExecutionId : GuidTinyType
{
    public ExecutionsMachineRequiringPackageExecutionId(Guid value) : base(value)
    {
    }

    /// <summary>
    /// A new, random id.
    /// </summary>
    public ExecutionsMachineRequiringPackageExecutionId() : base(Guid.NewGuid())
    {
    }
}

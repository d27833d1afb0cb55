using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of the execution that acquires one dependency for the actions that need it.
/// </summary>
public class ExecutionsDependencyActionExecutionId : GuidTinyType
{
    public ExecutionsDependencyActionExecutionId(Guid value) : base(value)
    {
    }

    /// <summary>
    /// A new, random id.
    /// </summary>
    public ExecutionsDependencyActionExecutionId() : base(Guid.NewGuid())
    {
    }
}

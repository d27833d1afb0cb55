using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of the invocation that finalizes a process execution.
/// </summary>
public class FinalizeProcessExecutionInvocationExecutionId : CaseSensitiveStringTinyType
{
    public FinalizeProcessExecutionInvocationExecutionId(string value) : base(value)
    {
    }

    /// <summary>
    /// A new, unique id.
    /// </summary>
    public FinalizeProcessExecutionInvocationExecutionId() : this(Guid.NewGuid().ToString("N"))
    {
    }
}

using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of one step's execution within a process execution.
/// </summary>
public class StepExecutionId : CaseSensitiveStringTinyType
{
    public StepExecutionId(string value) : base(value)
    {
    }

    /// <summary>
    /// A new, unique id.
    /// </summary>
    public StepExecutionId() : this(Guid.NewGuid().ToString("N"))
    {
    }
}

using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of a delay within a step's execution; the side effect that ends the delay carries it back.
/// </summary>
public class DelayExecutionId : CaseSensitiveStringTinyType
{
    public DelayExecutionId(string value) : base(value)
    {
    }

    /// <summary>
    /// A new, unique id.
    /// </summary>
    public DelayExecutionId() : this(Guid.NewGuid().ToString("N"))
    {
    }
}

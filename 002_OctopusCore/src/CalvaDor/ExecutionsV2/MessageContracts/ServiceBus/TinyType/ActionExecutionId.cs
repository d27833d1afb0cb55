using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of one action's execution within a step.
/// </summary>
public class ActionExecutionId : CaseSensitiveStringTinyType
{
    public ActionExecutionId(string value) : base(value)
    {
    }

    /// <summary>
    /// A new, unique id.
    /// </summary>
    public ActionExecutionId() : this(Guid.NewGuid().ToString("N"))
    {
    }
}

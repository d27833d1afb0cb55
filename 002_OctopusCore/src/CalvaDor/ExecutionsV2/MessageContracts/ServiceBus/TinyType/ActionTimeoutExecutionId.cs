using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of the execution that watches an action for its timeout; the check that fires at the timeout carries it back.
/// </summary>
public class ActionTimeoutExecutionId : CaseSensitiveStringTinyType
{
    public ActionTimeoutExecutionId(string value) : base(value)
    {
    }

    /// <summary>
    /// A new, unique id.
    /// </summary>
    public ActionTimeoutExecutionId() : this(Guid.NewGuid().ToString("N"))
    {
    }
}

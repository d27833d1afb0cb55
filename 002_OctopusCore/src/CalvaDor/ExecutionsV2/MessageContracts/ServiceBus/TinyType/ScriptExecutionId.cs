using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of one script started on a machine; the script ticket and task id given to the machine are made from it.
/// </summary>
public class ScriptExecutionId : CaseSensitiveStringTinyType
{
    public ScriptExecutionId(string value) : base(value)
    {
    }

    /// <summary>
    /// A new, unique id.
    /// </summary>
    public ScriptExecutionId() : this(Guid.NewGuid().ToString("N"))
    {
    }
}

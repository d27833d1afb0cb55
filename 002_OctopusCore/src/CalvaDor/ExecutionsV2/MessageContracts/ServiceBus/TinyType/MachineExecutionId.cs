using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of one machine's part of a step's execution (an action run on one deployment target or worker).
/// </summary>
public class MachineExecutionId : CaseSensitiveStringTinyType
{
    public MachineExecutionId(string value) : base(value)
    {
    }

    /// <summary>
    /// A new, unique id.
    /// </summary>
    public MachineExecutionId() : this(Guid.NewGuid().ToString("N"))
    {
    }
}

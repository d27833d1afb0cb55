using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of one Calamari command's execution (its prechecks, tool installation and run) on a machine.
/// </summary>
public class CalamariExecutionId : CaseSensitiveStringTinyType
{
    public CalamariExecutionId(string value) : base(value)
    {
    }

    /// <summary>
    /// A new, unique id.
    /// </summary>
    public CalamariExecutionId() : this(Guid.NewGuid().ToString("N"))
    {
    }
}

using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of the retention run on one machine within an apply-retention step.
/// </summary>
public class MachineRetentionExecutionId : CaseSensitiveStringTinyType
{
    public MachineRetentionExecutionId(string value) : base(value)
    {
    }

    /// <summary>
    /// A new, unique id.
    /// </summary>
    public MachineRetentionExecutionId() : this(Guid.NewGuid().ToString("N"))
    {
    }
}

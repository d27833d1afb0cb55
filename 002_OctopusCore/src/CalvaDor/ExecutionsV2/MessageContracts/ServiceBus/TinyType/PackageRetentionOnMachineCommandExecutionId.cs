using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of one run of package retention on a machine; its success or failure event carries it back.
/// </summary>
public class PackageRetentionOnMachineCommandExecutionId : CaseSensitiveStringTinyType
{
    public PackageRetentionOnMachineCommandExecutionId(string value) : base(value)
    {
    }

    /// <summary>
    /// A new, unique id.
    /// </summary>
    public PackageRetentionOnMachineCommandExecutionId() : this(Guid.NewGuid().ToString("N"))
    {
    }
}

using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of a step's package retention execution.
/// </summary>
public class PackageRetentionExecutionId : CaseSensitiveStringTinyType
{
    public PackageRetentionExecutionId(string value) : base(value)
    {
    }

    /// <summary>
    /// A new, unique id.
    /// </summary>
    public PackageRetentionExecutionId() : this(Guid.NewGuid().ToString("N"))
    {
    }
}

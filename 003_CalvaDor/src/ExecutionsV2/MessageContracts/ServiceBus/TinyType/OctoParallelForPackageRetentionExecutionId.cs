using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of the parallel loop that runs package retention on each machine.
/// </summary>
public class OctoParallelForPackageRetentionExecutionId : CaseSensitiveStringTinyType
{
    public OctoParallelForPackageRetentionExecutionId(string value) : base(value)
    {
    }

    /// <summary>
    /// A new, unique id.
    /// </summary>
    public OctoParallelForPackageRetentionExecutionId() : this(Guid.NewGuid().ToString("N"))
    {
    }
}

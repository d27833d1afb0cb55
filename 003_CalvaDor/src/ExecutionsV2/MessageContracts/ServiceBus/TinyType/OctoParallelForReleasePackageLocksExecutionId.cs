using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of the parallel loop that releases the package locks on each machine.
/// </summary>
public class OctoParallelForReleasePackageLocksExecutionId : CaseSensitiveStringTinyType
{
    public OctoParallelForReleasePackageLocksExecutionId(string value) : base(value)
    {
    }

    /// <summary>
    /// A new, unique id.
    /// </summary>
    public OctoParallelForReleasePackageLocksExecutionId() : this(Guid.NewGuid().ToString("N"))
    {
    }
}

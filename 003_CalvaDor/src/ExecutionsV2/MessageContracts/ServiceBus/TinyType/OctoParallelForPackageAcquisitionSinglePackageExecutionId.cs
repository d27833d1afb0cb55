using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of the parallel loop that acquires the packages of one acquisition task plan.
/// </summary>
public class OctoParallelForPackageAcquisitionSinglePackageExecutionId : CaseSensitiveStringTinyType
{
    public OctoParallelForPackageAcquisitionSinglePackageExecutionId(string value) : base(value)
    {
    }

    /// <summary>
    /// A new, unique id.
    /// </summary>
    public OctoParallelForPackageAcquisitionSinglePackageExecutionId() : this(Guid.NewGuid().ToString("N"))
    {
    }
}

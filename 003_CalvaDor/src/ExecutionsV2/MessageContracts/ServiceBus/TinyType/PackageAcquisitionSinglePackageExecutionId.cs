using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of the acquisition of a single package; its success and failure events carry it back.
/// </summary>
public class PackageAcquisitionSinglePackageExecutionId : CaseSensitiveStringTinyType
{
    public PackageAcquisitionSinglePackageExecutionId(string value) : base(value)
    {
    }

    /// <summary>
    /// A new, unique id.
    /// </summary>
    public PackageAcquisitionSinglePackageExecutionId() : this(Guid.NewGuid().ToString("N"))
    {
    }
}

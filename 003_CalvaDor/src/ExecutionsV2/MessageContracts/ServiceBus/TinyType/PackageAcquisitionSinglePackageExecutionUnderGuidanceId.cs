using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of the acquisition of a single package run under guidance (retried or skipped on a
/// user's answer); the executions store keeps it as a string column.
/// </summary>
public class PackageAcquisitionSinglePackageExecutionUnderGuidanceId : CaseSensitiveStringTinyType
{
    public PackageAcquisitionSinglePackageExecutionUnderGuidanceId(string value) : base(value)
    {
    }

    /// <summary>
    /// A new, unique id.
    /// </summary>
    public PackageAcquisitionSinglePackageExecutionUnderGuidanceId() : this(Guid.NewGuid().ToString("N"))
    {
    }
}

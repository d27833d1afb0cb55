using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts;

/// <summary>
/// Where a package is acquired: on the server, on the execution target, or not at all. A package
/// reference keeps it as its text <see cref="TinyType{T}.Value"/>.
/// </summary>
public class PackageAcquisitionLocationResource : CaseInsensitiveStringTinyType
{
    public static readonly PackageAcquisitionLocationResource Server = new("Server");
    public static readonly PackageAcquisitionLocationResource ExecutionTarget = new("ExecutionTarget");
    public static readonly PackageAcquisitionLocationResource NotAcquired = new("NotAcquired");

    public PackageAcquisitionLocationResource(string value) : base(value)
    {
    }
}

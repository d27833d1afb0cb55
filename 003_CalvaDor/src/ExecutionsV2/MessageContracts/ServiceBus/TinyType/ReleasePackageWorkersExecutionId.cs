using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of the execution that releases the package workers a process leased.
/// </summary>
public class ReleasePackageWorkersExecutionId : CaseSensitiveStringTinyType
{
    public ReleasePackageWorkersExecutionId(string value) : base(value)
    {
    }

    /// <summary>
    /// A new, unique id.
    /// </summary>
    public ReleasePackageWorkersExecutionId() : this(Guid.NewGuid().ToString("N"))
    {
    }
}

using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of one remembered package of a package acquisition (stored as a string).
/// </summary>
public class PackageMementoItemId : CaseSensitiveStringTinyType
{
    public PackageMementoItemId(string value) : base(value)
    {
    }

    /// <summary>
    /// A new, unique id.
    /// </summary>
    public PackageMementoItemId() : this(Guid.NewGuid().ToString("N"))
    {
    }
}

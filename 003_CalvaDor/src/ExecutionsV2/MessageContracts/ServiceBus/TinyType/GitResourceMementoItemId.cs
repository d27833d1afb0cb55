using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of one remembered git resource of a package acquisition (stored as a string).
/// </summary>
public class GitResourceMementoItemId : CaseSensitiveStringTinyType
{
    public GitResourceMementoItemId(string value) : base(value)
    {
    }

    /// <summary>
    /// A new, unique id.
    /// </summary>
    public GitResourceMementoItemId() : this(Guid.NewGuid().ToString("N"))
    {
    }
}

using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of one offline drop operation (a file written, a package dropped, a journal entry
/// written); the success or failure event that ends it carries the same id.
/// </summary>
public class OfflineDropOperationId : CaseSensitiveStringTinyType
{
    public OfflineDropOperationId(string value) : base(value)
    {
    }

    /// <summary>
    /// A new, unique id.
    /// </summary>
    public OfflineDropOperationId() : this(Guid.NewGuid().ToString("N"))
    {
    }
}

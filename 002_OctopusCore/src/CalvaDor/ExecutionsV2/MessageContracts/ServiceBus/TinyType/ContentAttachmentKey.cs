using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The key under which a collected artifact's content is stored.
/// </summary>
public class ContentAttachmentKey : CaseSensitiveStringTinyType
{
    public ContentAttachmentKey(string value) : base(value)
    {
    }

    /// <summary>
    /// A new, unique key.
    /// </summary>
    public ContentAttachmentKey() : this(Guid.NewGuid().ToString("N"))
    {
    }
}

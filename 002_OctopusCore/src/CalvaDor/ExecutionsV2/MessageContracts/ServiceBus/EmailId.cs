using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// The id of an email an action sends; the sent or failed event carries it back.
/// </summary>
public class EmailId : GuidTinyType
{
    public EmailId(Guid value) : base(value)
    {
    }

    /// <summary>
    /// A new, random id.
    /// </summary>
    public EmailId() : base(Guid.NewGuid())
    {
    }
}

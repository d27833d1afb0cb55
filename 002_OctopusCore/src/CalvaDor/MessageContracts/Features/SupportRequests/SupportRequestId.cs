using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.SupportRequests;

/// <summary>
/// Holds the id of a support request as a string, compared without regard to case.
/// </summary>
public class SupportRequestId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public SupportRequestId(string value) : base(value)
    {
    }
}

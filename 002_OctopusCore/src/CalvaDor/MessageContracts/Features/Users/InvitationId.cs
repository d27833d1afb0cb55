using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Users;

/// <summary>
/// Holds the id of a invitation as a string, compared without regard to case.
/// </summary>
public class InvitationId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public InvitationId(string value) : base(value)
    {
    }
}

using System.Diagnostics.CodeAnalysis;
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

public static class InvitationIdExtensionMethods
{
    /// <summary>
    /// A null string gives a null id, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static InvitationId? ToInvitationId(this string? value) => value == null ? null : new InvitationId(value);
}

using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Users;

/// <summary>
/// Holds the id of a user as a string, compared without regard to case.
/// </summary>
public class UserId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public UserId(string value) : base(value)
    {
    }
}

public static class UserIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static UserId? ToUserId(this string? value) => value == null ? null : new UserId(value);
}

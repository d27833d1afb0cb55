using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Accounts;

/// <summary>
/// Holds the id of a account as a string, compared without regard to case.
/// </summary>
public class AccountId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public AccountId(string value) : base(value)
    {
    }
}

public static class AccountIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static AccountId? ToAccountId(this string? value) => value == null ? null : new AccountId(value);
}

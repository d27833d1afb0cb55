using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Accounts;

/// <summary>
/// Holds either the id or the name of a account as a string, compared without regard to case.
/// </summary>
public class AccountIdOrName : CaseInsensitiveStringTinyType, IIdOrNameTinyType
{
    public AccountIdOrName(string value) : base(value)
    {
    }
}

public static class AccountIdOrNameExtensionMethods
{
    /// <summary>
    /// A null string gives a null id, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static AccountIdOrName? ToAccountIdOrName(this string? value) => value == null ? null : new AccountIdOrName(value);

    [return: NotNullIfNotNull(nameof(value))]
    public static AccountIdOrName? ToAccountIdOrName(this AccountId? value) => value == null ? null : new AccountIdOrName(value.Value);
}

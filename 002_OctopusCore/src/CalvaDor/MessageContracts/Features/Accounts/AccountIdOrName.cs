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

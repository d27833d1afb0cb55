using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Accounts;

/// <summary>
/// Holds either the id or the name of a platform hub account as a string, compared without regard
/// to case.
/// </summary>
public class PlatformHubAccountIdOrName : CaseInsensitiveStringTinyType, IIdOrNameTinyType
{
    public PlatformHubAccountIdOrName(string value) : base(value)
    {
    }
}

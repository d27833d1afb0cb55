using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Users;

/// <summary>
/// Holds the id of a api key as a string, compared without regard to case.
/// </summary>
public class ApiKeyId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public ApiKeyId(string value) : base(value)
    {
    }
}

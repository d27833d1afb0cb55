using System.Diagnostics.CodeAnalysis;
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

public static class ApiKeyIdExtensionMethods
{
    /// <summary>
    /// A null string gives a null id, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static ApiKeyId? ToApiKeyId(this string? value) => value == null ? null : new ApiKeyId(value);
}

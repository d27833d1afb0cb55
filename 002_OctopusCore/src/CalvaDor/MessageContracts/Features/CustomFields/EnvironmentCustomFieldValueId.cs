using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.CustomFields;

/// <summary>
/// Holds the id of a environment custom field value as a string, compared without regard to case.
/// </summary>
public class EnvironmentCustomFieldValueId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public EnvironmentCustomFieldValueId(string value) : base(value)
    {
    }
}

public static class EnvironmentCustomFieldValueIdExtensionMethods
{
    /// <summary>
    /// A null string gives a null id, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static EnvironmentCustomFieldValueId? ToEnvironmentCustomFieldValueId(this string? value) => value == null ? null : new EnvironmentCustomFieldValueId(value);
}

using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.CustomFields;

/// <summary>
/// Holds the id of a custom field value as a string, compared without regard to case.
/// </summary>
public class CustomFieldValueId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public CustomFieldValueId(string value) : base(value)
    {
    }
}

public static class CustomFieldValueIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static CustomFieldValueId? ToCustomFieldValueId(this string? value) => value == null ? null : new CustomFieldValueId(value);
}

using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.CustomFields;

/// <summary>
/// Holds a custom field value canonical name as a string, compared without regard to case.
/// </summary>
public class CustomFieldValueCanonicalName : CaseInsensitiveStringTinyType
{
    public CustomFieldValueCanonicalName(string value) : base(value)
    {
    }
}

public static class CustomFieldValueCanonicalNameExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static CustomFieldValueCanonicalName? ToCustomFieldValueCanonicalName(this string? value) => value == null ? null : new CustomFieldValueCanonicalName(value);
}

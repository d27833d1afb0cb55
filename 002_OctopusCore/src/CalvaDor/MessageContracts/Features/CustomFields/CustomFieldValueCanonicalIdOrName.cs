using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.CustomFields;

/// <summary>
/// Holds either the id or the name of a custom field value canonical as a string, compared without regard to case.
/// </summary>
public class CustomFieldValueCanonicalIdOrName : CaseInsensitiveStringTinyType, IIdOrNameTinyType
{
    public CustomFieldValueCanonicalIdOrName(string value) : base(value)
    {
    }
}

public static class CustomFieldValueCanonicalIdOrNameExtensionMethods
{
    /// <summary>
    /// A null string gives a null id, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static CustomFieldValueCanonicalIdOrName? ToCustomFieldValueCanonicalIdOrName(this string? value) => value == null ? null : new CustomFieldValueCanonicalIdOrName(value);

    [return: NotNullIfNotNull(nameof(value))]
    public static CustomFieldValueCanonicalIdOrName? ToCustomFieldValueCanonicalIdOrName(this CustomFieldValueCanonicalId? value) => value == null ? null : new CustomFieldValueCanonicalIdOrName(value.Value);
}

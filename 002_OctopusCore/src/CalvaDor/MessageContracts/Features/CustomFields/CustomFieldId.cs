using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.CustomFields;

/// <summary>
/// Holds the id of a custom field as a string, compared without regard to case.
/// </summary>
public class CustomFieldId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public CustomFieldId(string value) : base(value)
    {
    }
}

public static class CustomFieldIdExtensionMethods
{
    /// <summary>
    /// A null string gives a null id, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static CustomFieldId? ToCustomFieldId(this string? value) => value == null ? null : new CustomFieldId(value);
}

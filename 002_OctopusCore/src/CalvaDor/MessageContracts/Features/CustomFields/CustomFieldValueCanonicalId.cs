using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.CustomFields;

/// <summary>
/// Holds the id of a custom field value canonical as a string, compared without regard to case.
/// </summary>
public class CustomFieldValueCanonicalId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public CustomFieldValueCanonicalId(string value) : base(value)
    {
    }

    /// <summary>
    /// The bare value id: the part after the field id in "{CustomFieldId}/{ValueId}".
    /// </summary>
    public CustomFieldValueId Id => new(Value.Substring(Value.LastIndexOf('/') + 1));
}

public static class CustomFieldValueCanonicalIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static CustomFieldValueCanonicalId? ToCustomFieldValueCanonicalId(this string? value) => value == null ? null : new CustomFieldValueCanonicalId(value);
}

using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.CustomFields;

/// <summary>
/// How the values of a custom field are chosen (from its list, or as free text), by name, compared
/// without regard to case. <see cref="CustomFieldTypes"/> holds the known types.
/// </summary>
public class CustomFieldType : CaseInsensitiveStringTinyType
{
    public CustomFieldType(string value) : base(value)
    {
    }
}

/// <summary>
/// The types a custom field can have. A custom field is shown as a tag set (ToTagSetResource), so
/// its types are the tag set types: a free-text field keeps the text it was given, the others pick
/// from the field's values.
/// </summary>
public static class CustomFieldTypes
{
    public static readonly CustomFieldType MultiSelect = new("MultiSelect");
    public static readonly CustomFieldType SingleSelect = new("SingleSelect");
    public static readonly CustomFieldType FreeText = new("FreeText");

    public static readonly CustomFieldType[] All = [MultiSelect, SingleSelect, FreeText];
}

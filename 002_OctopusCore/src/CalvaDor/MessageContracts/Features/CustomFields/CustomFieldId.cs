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

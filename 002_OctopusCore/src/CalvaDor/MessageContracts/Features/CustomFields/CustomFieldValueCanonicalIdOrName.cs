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

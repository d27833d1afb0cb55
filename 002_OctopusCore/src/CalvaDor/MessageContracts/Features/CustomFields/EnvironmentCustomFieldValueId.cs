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

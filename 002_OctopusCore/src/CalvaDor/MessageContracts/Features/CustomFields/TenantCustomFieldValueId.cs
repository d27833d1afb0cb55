using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.CustomFields;

/// <summary>
/// Holds the id of a tenant custom field value as a string, compared without regard to case.
/// </summary>
public class TenantCustomFieldValueId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public TenantCustomFieldValueId(string value) : base(value)
    {
    }
}

using System.Diagnostics.CodeAnalysis;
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

public static class TenantCustomFieldValueIdExtensionMethods
{
    /// <summary>
    /// A null string gives a null id, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static TenantCustomFieldValueId? ToTenantCustomFieldValueId(this string? value) => value == null ? null : new TenantCustomFieldValueId(value);
}

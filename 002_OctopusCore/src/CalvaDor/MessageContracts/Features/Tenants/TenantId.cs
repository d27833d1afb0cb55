using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Tenants;

/// <summary>
/// Holds the id of a tenant as a string, compared without regard to case.
/// </summary>
public class TenantId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public TenantId(string value) : base(value)
    {
    }
}

public static class TenantIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static TenantId? ToTenantId(this string? value) => value == null ? null : new TenantId(value);
}

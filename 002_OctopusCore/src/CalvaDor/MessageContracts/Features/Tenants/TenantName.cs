using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Tenants;

/// <summary>
/// Holds a tenant name as a string, compared without regard to case.
/// </summary>
public class TenantName : CaseInsensitiveStringTinyType
{
    public TenantName(string value) : base(value)
    {
    }
}

public static class TenantNameExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static TenantName? ToTenantName(this string? value) => value == null ? null : new TenantName(value);
}

using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Tenants;

/// <summary>
/// Holds either the id or the slug of a tenant as a string, compared without regard to case.
/// </summary>
public class TenantIdOrSlug : CaseInsensitiveStringTinyType, IIdOrNameTinyType
{
    public TenantIdOrSlug(string value) : base(value)
    {
    }
}

public static class TenantIdOrSlugExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static TenantIdOrSlug? ToTenantIdOrSlug(this string? value) => value == null ? null : new TenantIdOrSlug(value);

    [return: NotNullIfNotNull(nameof(value))]
    public static TenantIdOrSlug? ToTenantIdOrSlug(this TenantId? value) => value == null ? null : new TenantIdOrSlug(value.Value);

    /// <summary>
    /// The value read as an id; whether it is one is only known by looking it up (callers try it as both).
    /// </summary>
    public static string AsId(this TenantIdOrSlug idOrSlug) => idOrSlug.Value;

    /// <summary>
    /// The value read as a slug; callers try it as an id too.
    /// </summary>
    public static string AsSlug(this TenantIdOrSlug idOrSlug) => idOrSlug.Value;
}

using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Proxies;

/// <summary>
/// Holds the id of a proxy as a string, compared without regard to case.
/// </summary>
public class ProxyId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public ProxyId(string value) : base(value)
    {
    }
}

public static class ProxyIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static ProxyId? ToProxyId(this string? value) => value == null ? null : new ProxyId(value);
}

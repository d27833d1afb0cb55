using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Observability;

/// <summary>
/// Holds the id of a kubernetes monitor as a string, compared without regard to case.
/// </summary>
public class KubernetesMonitorId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public KubernetesMonitorId(string value) : base(value)
    {
    }
}

public static class KubernetesMonitorIdExtensionMethods
{
    /// <summary>
    /// A null string gives a null id, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static KubernetesMonitorId? ToKubernetesMonitorId(this string? value) => value == null ? null : new KubernetesMonitorId(value);
}

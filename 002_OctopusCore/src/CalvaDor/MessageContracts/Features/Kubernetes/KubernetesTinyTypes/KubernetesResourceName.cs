using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Kubernetes.KubernetesTinyTypes;

/// <summary>
/// Holds a kubernetes resource name as a string, compared without regard to case.
/// </summary>
public class KubernetesResourceName : CaseInsensitiveStringTinyType
{
    public KubernetesResourceName(string value) : base(value)
    {
    }
}

public static class KubernetesResourceNameExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static KubernetesResourceName? ToKubernetesResourceName(this string? value) => value == null ? null : new KubernetesResourceName(value);
}

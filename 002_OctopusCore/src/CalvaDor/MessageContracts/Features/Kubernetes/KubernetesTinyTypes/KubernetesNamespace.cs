using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Kubernetes.KubernetesTinyTypes;

/// <summary>
/// Holds a kubernetes namespace as a string, compared without regard to case.
/// </summary>
public class KubernetesNamespace : CaseInsensitiveStringTinyType
{
    public KubernetesNamespace(string value) : base(value)
    {
    }
}

public static class KubernetesNamespaceExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static KubernetesNamespace? ToKubernetesNamespace(this string? value) => value == null ? null : new KubernetesNamespace(value);
}

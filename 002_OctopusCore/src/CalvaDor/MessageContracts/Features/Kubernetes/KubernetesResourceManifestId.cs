using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Kubernetes;

/// <summary>
/// Holds the id of a kubernetes resource manifest as a string, compared without regard to case.
/// </summary>
public class KubernetesResourceManifestId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public KubernetesResourceManifestId(string value) : base(value)
    {
    }
}

public static class KubernetesResourceManifestIdExtensionMethods
{
    /// <summary>
    /// A null string gives a null id, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static KubernetesResourceManifestId? ToKubernetesResourceManifestId(this string? value) => value == null ? null : new KubernetesResourceManifestId(value);
}

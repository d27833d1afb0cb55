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

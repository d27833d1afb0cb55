using JetBrains.Annotations;
using YamlDotNet.RepresentationModel;

namespace Octopus.Core.Features.Kubernetes.ManifestSanitizers;

/// <summary>
/// Implementations are found by reflection. Call CanNormalize before Normalize.
/// </summary>
[UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
public interface IKubernetesManifestNormalizer
{
    /// <summary>
    /// Used to check if the normalizer applies to a specific manifest type
    /// </summary>
    bool CanNormalize(KubernetesResourceDetails resourceDetails);

    /// <summary>
    /// Normalizes the manifest according to this normalizers rules
    /// </summary>
    void Normalize(YamlMappingNode manifestRootNode);
}

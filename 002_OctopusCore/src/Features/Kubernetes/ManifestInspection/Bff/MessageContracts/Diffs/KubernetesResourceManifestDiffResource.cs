/*
 * Abstract base of the diff entries; each subtype fixes DiffResult to its kind.
 */
namespace Octopus.Core.Features.Kubernetes.ManifestInspection.Bff.MessageContracts.Diffs
{
    public abstract class KubernetesResourceManifestDiffResource
    {
        public abstract KubernetesResourceManifestDiffResult DiffResult { get; }
    }
}

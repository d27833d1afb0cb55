/*
 * Diff entry for a manifest reported as unchanged. It carries only the summary, with no unified
 * diff, unlike the other entry kinds, and DiffResult is fixed to Unchanged.
 */
namespace Octopus.Core.Features.Kubernetes.ManifestInspection.Bff.MessageContracts.Diffs
{
    public class UnchangedKubernetesResourceManifestDiffResource : KubernetesResourceManifestDiffResource
    {
        public UnchangedKubernetesResourceManifestDiffResource(KubernetesResourceManifestSummaryResource kubernetesResourceManifest)
        {
            KubernetesResourceManifest = kubernetesResourceManifest;
        }

        public KubernetesResourceManifestSummaryResource KubernetesResourceManifest { get; }
        public override KubernetesResourceManifestDiffResult DiffResult => KubernetesResourceManifestDiffResult.Unchanged;
    }
}

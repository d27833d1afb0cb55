/*
 * Diff entry for a manifest reported as added, holding its summary and the unified diff text. The
 * override fixes DiffResult to Added, so consumers can tell the entry kind from that value alone.
 */
namespace Octopus.Core.Features.Kubernetes.ManifestInspection.Bff.MessageContracts.Diffs
{
    public class AddedKubernetesResourceManifestDiffResource : KubernetesResourceManifestDiffResource
    {
        public AddedKubernetesResourceManifestDiffResource(KubernetesResourceManifestSummaryResource kubernetesResourceManifest, string unifiedDiff)
        {
            KubernetesResourceManifest = kubernetesResourceManifest;
            UnifiedDiff = unifiedDiff;
        }

        public KubernetesResourceManifestSummaryResource KubernetesResourceManifest { get; }
        public string UnifiedDiff { get; }
        public override KubernetesResourceManifestDiffResult DiffResult => KubernetesResourceManifestDiffResult.Added;
    }
}

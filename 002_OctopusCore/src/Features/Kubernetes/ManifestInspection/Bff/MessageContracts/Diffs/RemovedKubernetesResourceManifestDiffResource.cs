/*
 * Diff entry for a manifest reported as removed, holding its summary and the unified diff text.
 * The override fixes DiffResult to Removed, matching the subtype so consumers can switch on that
 * value.
 */
namespace Octopus.Core.Features.Kubernetes.ManifestInspection.Bff.MessageContracts.Diffs
{
    public class RemovedKubernetesResourceManifestDiffResource : KubernetesResourceManifestDiffResource
    {
        public RemovedKubernetesResourceManifestDiffResource(KubernetesResourceManifestSummaryResource kubernetesResourceManifest, string unifiedDiff)
        {
            KubernetesResourceManifest = kubernetesResourceManifest;
            UnifiedDiff = unifiedDiff;
        }

        public KubernetesResourceManifestSummaryResource KubernetesResourceManifest { get; }
        public string UnifiedDiff { get; }
        public override KubernetesResourceManifestDiffResult DiffResult => KubernetesResourceManifestDiffResult.Removed;
    }
}

/*
 * Diff entry for a manifest reported as changed. It pairs the summary from the "from" side with
 * the summary from the "to" side, plus the unified diff text between them. It is the only entry
 * kind that holds two summaries, and DiffResult is fixed to Changed.
 */
namespace Octopus.Core.Features.Kubernetes.ManifestInspection.Bff.MessageContracts.Diffs
{
    public class ChangedKubernetesResourceManifestDiffResource : KubernetesResourceManifestDiffResource
    {
        public ChangedKubernetesResourceManifestDiffResource(KubernetesResourceManifestSummaryResource fromKubernetesResourceManifest, KubernetesResourceManifestSummaryResource toKubernetesResourceManifest, string unifiedDiff)
        {
            FromKubernetesResourceManifest = fromKubernetesResourceManifest;
            ToKubernetesResourceManifest = toKubernetesResourceManifest;
            UnifiedDiff = unifiedDiff;
        }

        public KubernetesResourceManifestSummaryResource FromKubernetesResourceManifest { get; }
        public KubernetesResourceManifestSummaryResource ToKubernetesResourceManifest { get; }
        public string UnifiedDiff { get; }
        public override KubernetesResourceManifestDiffResult DiffResult => KubernetesResourceManifestDiffResult.Changed;
    }
}

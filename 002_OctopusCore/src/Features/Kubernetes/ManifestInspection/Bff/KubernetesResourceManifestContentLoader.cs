using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Kubernetes.ManifestInspection.Bff.Mapping;
using Octopus.Core.Model.Kubernetes;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Kubernetes;

namespace Octopus.Core.Features.Kubernetes.ManifestInspection.Bff
{
    public class KubernetesResourceManifestContentLoader : IKubernetesResourceManifestContentLoader
    {
        /// <summary>
        /// Read-only store of per-execution sensitive values, looked up by deployment id or runbook
        /// run id in GetSensitiveValues.
        /// </summary>
        readonly IReadOnlyDocumentStore<KubernetesExecutionSensitiveValues, KubernetesExecutionSensitiveValuesId> sensitiveValuesDocumentStore;
        /// <summary>
        /// Attachment store holding the raw manifest content, addressed by each manifest's
        /// GetManifestAttachmentKey().
        /// </summary>
        readonly IAttachmentStoreManifestRepository manifestRepository;

        public KubernetesResourceManifestContentLoader(IAttachmentStoreManifestRepository manifestRepository,
            IReadOnlyDocumentStore<KubernetesExecutionSensitiveValues, KubernetesExecutionSensitiveValuesId> sensitiveValuesDocumentStore)
        {
            this.sensitiveValuesDocumentStore = sensitiveValuesDocumentStore;
            this.manifestRepository = manifestRepository;
        }

        /// <summary>
        /// Checks only that an attachment exists under the manifest's key; the batch loader uses it
        /// to skip manifests with no stored content instead of failing on them.
        /// </summary>
        public bool Exists(KubernetesResourceManifest kubernetesResourceManifest)
            => manifestRepository.Exists(kubernetesResourceManifest.GetManifestAttachmentKey());

        public async Task<IDictionary<KubernetesResourceManifestId, string>> LoadSafeManifestContentInParallelBatch(
            IEnumerable<KubernetesResourceManifest> kubernetesResourceManifests,
            CancellationToken cancellationToken)
            => await LoadSafeManifestContentInParallelBatchInternal(kubernetesResourceManifests, null, cancellationToken);

        /// <summary>
        /// Same as the overload above but masks with the given customStringMasker; the one above
        /// passes null.
        /// </summary>
        public async Task<IDictionary<KubernetesResourceManifestId, string>> LoadSafeManifestContentInParallelBatch(
            IEnumerable<KubernetesResourceManifest> kubernetesResourceManifests,
            Octopus.Shared.Security.Masking.CustomStringMasker customStringMasker,
            CancellationToken cancellationToken)
            => await LoadSafeManifestContentInParallelBatchInternal(kubernetesResourceManifests, customStringMasker, cancellationToken);
        
        /// <summary>
        /// Returns a map from manifest id to masked content. Manifests with no stored attachment
        /// are simply absent from the map, so callers should read a missing key as "no content". An
        /// exception from any one manifest (empty content, no sensitive values) propagates out of
        /// Parallel.ForEachAsync and fails the whole batch.
        /// </summary>
        async Task<IDictionary<KubernetesResourceManifestId, string>> LoadSafeManifestContentInParallelBatchInternal(
            IEnumerable<KubernetesResourceManifest> kubernetesResourceManifests,
            Octopus.Shared.Security.Masking.CustomStringMasker? customStringMasker,
            CancellationToken cancellationToken)
        {
            using var activity = Octopus.Diagnostics.OpenTelemetry.ActivitySources.Default.StartActivity("KubernetesResourceManifestContentLoader.LoadSafeManifestContentInParallelBatchInternal",
                System.Diagnostics.ActivityKind.Internal);
            activity?.SetTag("kubernetes.manifest.batch_count", kubernetesResourceManifests.Count());
            activity?.SetTag("kubernetes.manifest.custom_masker", customStringMasker != null);
            
            // Sensitive values belong to the execution, not the manifest, so only one manifest per
            // deployment and one per runbook run is kept. Example: five manifests, three from one
            // deployment and two from one runbook run, reduce to two, so only two store reads
            // follow. Manifests of any other subtype are dropped here and get no map entry.
            var deploymentKrm = kubernetesResourceManifests.OfType<DeploymentKubernetesResourceManifest>().DistinctBy(krm => krm.DeploymentId);
            var runbookRunKrm = kubernetesResourceManifests.OfType<RunbookRunKubernetesResourceManifest>().DistinctBy(krm => krm.RunbookRunId);
            var manifestsWithDistinctSensitiveValues = deploymentKrm.Cast<KubernetesResourceManifest>().Concat(runbookRunKrm);

            // Pre-fetch sensitive values to avoid concurrency issues
            var sensitiveValuesMap = new Dictionary<string, KubernetesExecutionSensitiveValues?>();

            // Reads run one after another, and the map is fully written before the parallel phase
            // starts, so the loop body below only ever reads it.
            foreach (var krm in manifestsWithDistinctSensitiveValues)
            {
                var sensitiveValues = await GetSensitiveValues(krm, cancellationToken);
                sensitiveValuesMap[krm.GetExecutionId()] = sensitiveValues;
            }

            // Now fetch manifests in parallel with pre-fetched sensitive values
            var manifestLookup = new System.Collections.Concurrent.ConcurrentDictionary<KubernetesResourceManifestId, string>();

            // No ParallelOptions are given, so the default concurrency limit applies; the token
            // cancels both the scheduling and each per-manifest load.
            await Parallel.ForEachAsync(kubernetesResourceManifests, cancellationToken, async (krm, ct) =>
            {
                if (Exists(krm))
                {
                    var sensitiveValuesKey = krm.GetExecutionId();
                    // GetValueOrDefault yields null when there is no entry, for example for a
                    // manifest subtype other than deployment or runbook run, and the load then
                    // rejects it with a DomainException.
                    var preLoadedSensitiveValues = sensitiveValuesMap.GetValueOrDefault(sensitiveValuesKey);

                    var manifestContent = await LoadSaveManifestContentWithSensitiveValues(krm, customStringMasker, preLoadedSensitiveValues, ct);

                    // TryAdd keeps the first result stored for an id; if the input repeats an id,
                    // the content loaded later for it is discarded.
                    manifestLookup.TryAdd(krm.Id, manifestContent);
                }
            });

            return manifestLookup;
        }

        public async Task<string> LoadSafeManifestContent(KubernetesResourceManifest kubernetesResourceManifest, CancellationToken cancellationToken)
            => await LoadSafeManifestContentInternal(kubernetesResourceManifest, null, cancellationToken);

        /// <summary>
        /// Same as the overload above but with a custom masker; the one above passes null.
        /// </summary>
        public async Task<string> LoadSafeManifestContent(KubernetesResourceManifest kubernetesResourceManifest, Octopus.Shared.Security.Masking.CustomStringMasker customStringMasker, CancellationToken cancellationToken)
            => await LoadSafeManifestContentInternal(kubernetesResourceManifest, customStringMasker, cancellationToken);

        /// <summary>
        /// Single-manifest path: reads the sensitive values straight from the store for this
        /// manifest's execution, with no sharing, then loads and masks the content.
        /// </summary>
        async Task<string> LoadSafeManifestContentInternal(KubernetesResourceManifest kubernetesResourceManifest, Octopus.Shared.Security.Masking.CustomStringMasker? customStringMasker, CancellationToken cancellationToken)
        {
            var sensitiveValues = await GetSensitiveValues(kubernetesResourceManifest, cancellationToken);
            return await LoadSaveManifestContentWithSensitiveValues(kubernetesResourceManifest, customStringMasker, sensitiveValues, cancellationToken);
        }

        /// <summary>
        /// Final step shared by both paths. The content is checked first, so a missing manifest is
        /// reported as not found even when its sensitive values are also missing.
        /// </summary>
        async Task<string> LoadSaveManifestContentWithSensitiveValues(
            KubernetesResourceManifest kubernetesResourceManifest,
            Octopus.Shared.Security.Masking.CustomStringMasker? customStringMasker,
            KubernetesExecutionSensitiveValues? sensitiveValues,
            CancellationToken cancellationToken)
        {
            using var activity = Octopus.Diagnostics.OpenTelemetry.ActivitySources.Default.StartActivity("KubernetesResourceManifestContentLoader.LoadSaveManifestContentWithSensitiveValues",
                System.Diagnostics.ActivityKind.Internal);
            activity?.SetTag("kubernetes.manifest.custom_masker", customStringMasker != null);
            
            var manifest = await manifestRepository.TryGetManifest(kubernetesResourceManifest.GetManifestAttachmentKey(), cancellationToken);

            // An empty string is treated the same as a missing attachment.
            if (manifest == null || string.IsNullOrEmpty(manifest.Value))
            {
                throw new Core.Model.Exceptions.EntityNotFoundException($"Could not find Kubernetes manifest content for '{kubernetesResourceManifest.Id}'");
            }

            // Without the execution's sensitive values the content cannot be masked, so the method
            // throws instead of returning unmasked text.
            if (sensitiveValues == null)
            {
                throw new Core.Model.Exceptions.DomainException("We couldn't determine if your manifests include sensitive values. To keep your data secure, we won’t display manifests.");
            }

            // The namespace is passed as null when the manifest has none; customStringMasker may
            // also be null.
            return ManifestObfuscation.Obfuscate(manifest, sensitiveValues.SensitiveValues, kubernetesResourceManifest.KubernetesNamespace?.Value, customStringMasker);
        }

        /// <summary>
        /// Picks the execution id by manifest subtype, and any other subtype throws
        /// ArgumentOutOfRangeException. A null result from the store is handed back for the caller
        /// to reject.
        /// </summary>
        private async Task<KubernetesExecutionSensitiveValues?> GetSensitiveValues(KubernetesResourceManifest kubernetesResourceManifest, CancellationToken cancellationToken)
        {
            return kubernetesResourceManifest switch
            {
                DeploymentKubernetesResourceManifest dKrm => await sensitiveValuesDocumentStore.GetSensitiveValues(dKrm.DeploymentId, cancellationToken),
                RunbookRunKubernetesResourceManifest rKrm => await sensitiveValuesDocumentStore.GetSensitiveValues(rKrm.RunbookRunId, cancellationToken),
                _ => throw new ArgumentOutOfRangeException(nameof(kubernetesResourceManifest), kubernetesResourceManifest, null)
            };
        }
    }
}

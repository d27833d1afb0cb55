/*
 * Loads the text of stored Kubernetes resource manifests, either one at a time or as a batch. A
 * batch comes back as a dictionary keyed by manifest id. Each kind of load has two overloads, one
 * with a custom string masker and one without. Exists is synchronous, so callers can test for a
 * manifest before starting an asynchronous load.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Kubernetes;
using CalvaDor.MessageContracts.Features.Kubernetes;
using Octopus.Shared.Security.Masking;

namespace Octopus.Core.Features.Kubernetes.ManifestInspection.Bff;

public interface IKubernetesResourceManifestContentLoader
{
    bool Exists(KubernetesResourceManifest kubernetesResourceManifest);

    Task<string> LoadSafeManifestContent(KubernetesResourceManifest kubernetesResourceManifest, CancellationToken cancellationToken);

    Task<string> LoadSafeManifestContent(KubernetesResourceManifest kubernetesResourceManifest, CustomStringMasker customStringMasker, CancellationToken cancellationToken);

    Task<IDictionary<KubernetesResourceManifestId, string>> LoadSafeManifestContentInParallelBatch(IEnumerable<KubernetesResourceManifest> kubernetesResourceManifests, CancellationToken cancellationToken);

    Task<IDictionary<KubernetesResourceManifestId, string>> LoadSafeManifestContentInParallelBatch(IEnumerable<KubernetesResourceManifest> kubernetesResourceManifests, CustomStringMasker customStringMasker, CancellationToken cancellationToken);
}

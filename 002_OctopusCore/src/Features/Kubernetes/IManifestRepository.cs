/*
 * Keyed storage for Kubernetes manifests that may hold sensitive values. It has the same shape as
 * the JSON patch store but adds a bulk delete over a collection of keys. Exists is synchronous and
 * the rest are asynchronous.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts.Features.Kubernetes.KubernetesTinyTypes;

namespace Octopus.Core.Features.Kubernetes;

public interface IManifestRepository
{
    bool Exists(ManifestAttachmentKey key);
    Task<ManifestWithSensitiveValues> TryGetManifest(ManifestAttachmentKey key, CancellationToken cancellationToken);
    Task TryWriteManifest(ManifestAttachmentKey key, ManifestWithSensitiveValues manifest, CancellationToken cancellationToken);
    Task TryDeleteManifest(ManifestAttachmentKey key, CancellationToken cancellationToken);
    Task TryDeleteManyManifests(ICollection<ManifestAttachmentKey> keys, CancellationToken cancellationToken);
}

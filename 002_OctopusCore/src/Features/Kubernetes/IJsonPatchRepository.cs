/*
 * Keyed storage for Kubernetes JSON patches that may hold sensitive values. Exists answers
 * synchronously, while reading, writing and deleting are asynchronous and take a cancellation
 * token.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts.Features.Kubernetes.KubernetesTinyTypes;

namespace Octopus.Core.Features.Kubernetes;

public interface IJsonPatchRepository
{
    bool Exists(JsonPatchAttachmentKey key);
    Task<JsonPatchWithSensitiveValues> TryGetJsonPatch(JsonPatchAttachmentKey key, CancellationToken cancellationToken);
    Task TryWriteJsonPatch(JsonPatchAttachmentKey key, JsonPatchWithSensitiveValues jsonPatch, CancellationToken cancellationToken);
    Task TryDeleteJsonPatch(JsonPatchAttachmentKey key, CancellationToken cancellationToken);
}

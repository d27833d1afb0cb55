/*
 * Stores and loads JSON patch documents as UTF-8 text in the encrypted attachment store, using the
 * store key carried on each JsonPatchAttachmentKey. A load turns the stored text back into a
 * JsonPatchWithSensitiveValues. If the store returns no stream, the load logs an error and gives
 * null instead of throwing. Writes and TryDeleteJsonPatch log exceptions and swallow them, while
 * DeleteJsonPatch lets them reach the caller.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Artifacts;
using CalvaDor.MessageContracts.Features.Kubernetes.KubernetesTinyTypes;
using Serilog;

namespace Octopus.Core.Features.Kubernetes
{
    public class AttachmentStoreJsonPatchRepository : IAttachmentStoreJsonPatchRepository
    {
        private readonly IEncryptedAttachmentStore attachmentStore;
        private readonly ILogger logger;

        public AttachmentStoreJsonPatchRepository(IEncryptedAttachmentStore attachmentStore, ILogger logger)
        {
            this.attachmentStore = attachmentStore;
            this.logger = logger;
        }

        public bool Exists(JsonPatchAttachmentKey key)
        {
            return attachmentStore.Exists(key.AttachmentStoreKey);
        }

        public async Task<JsonPatchWithSensitiveValues?> TryGetJsonPatch(JsonPatchAttachmentKey key, CancellationToken cancellationToken)
        {
            // A null stream from the store is logged and turned into a null result for the caller.
            var stream = attachmentStore.Get(key.AttachmentStoreKey);
            if (stream is null)
            {
                logger.Error("Failed to get json patch document for {AttachmentKey}", key);
                return null;
            }
            
            // The reader takes over the stream and disposes it when the method ends.
            using var reader = new StreamReader(stream);
            var json = await reader.ReadToEndAsync(cancellationToken);
            return json.ToJsonPatchWithSensitiveValues();
        }

        public async Task TryWriteJsonPatch(JsonPatchAttachmentKey key, JsonPatchWithSensitiveValues jsonPatch, CancellationToken cancellationToken)
        {
            try
            {
                // The patch text becomes UTF-8 bytes passed through an in-memory stream. Any
                // exception from encoding or the put is logged as an error and not rethrown, so
                // the caller cannot tell a failed write from a successful one.
                var asBytes = Encoding.UTF8.GetBytes(jsonPatch.Value);
                await attachmentStore.PutAsync(key.AttachmentStoreKey, new MemoryStream(asBytes), cancellationToken);
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to store json patch document");
            }
        }

        public async Task DeleteJsonPatch(JsonPatchAttachmentKey attachmentKey, CancellationToken cancellationToken)
        {
            await attachmentStore.DeleteAsync(attachmentKey.AttachmentStoreKey, cancellationToken);
        }

        public async Task TryDeleteJsonPatch(JsonPatchAttachmentKey key, CancellationToken cancellationToken)
        {
            try
            {
                // Any exception from the delete, cancellation included, is logged as a warning and
                // swallowed; call DeleteJsonPatch when the caller must see the failure.
                await DeleteJsonPatch(key, cancellationToken);
            }
            catch (Exception e)
            {
                logger.Warning(e, "Could not delete json patch");
            }
        }
    }
}

/*
 * Stores, reads and deletes JSON patch documents as encrypted attachments, each addressed by a
 * caller-supplied key. Reads return null when the store yields no stream, and writes encode the
 * patch text as UTF-8 bytes before handing them to the store. TryWriteJsonPatch and
 * TryDeleteJsonPatch log exceptions instead of throwing, while DeleteJsonPatch lets store
 * exceptions reach the caller.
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
    public class JsonPatchRepository : IJsonPatchRepository
    {
        readonly IEncryptedAttachmentStore attachmentStore;
        readonly ILogger logger;

        public JsonPatchRepository(IEncryptedAttachmentStore attachmentStore, ILogger logger)
        {
            this.attachmentStore = attachmentStore;
            this.logger = logger;
        }

        public bool Exists(string attachmentKey)
        {
            return attachmentStore.Exists(attachmentKey);
        }

        public async Task<JsonPatchWithSensitiveValues?> TryGetJsonPatch(string attachmentKey, CancellationToken cancellationToken)
        {
            // A null stream means the store had nothing for this key, so it is logged as an error
            // and the caller gets null instead of an exception.
            var stream = attachmentStore.Get(attachmentKey);
            if (stream is null)
            {
                logger.Error("Failed to get json patch document for {AttachmentKey}", attachmentKey);
                return null;
            }

            // Disposing the reader also disposes the store's stream, so the stream is released
            // once the text has been read.
            using var reader = new StreamReader(stream);
            return (await reader.ReadToEndAsync(cancellationToken)).ToJsonPatchWithSensitiveValues();
        }

        public async Task TryWriteJsonPatch(string attachmentKey, JsonPatchWithSensitiveValues jsonPatch, CancellationToken cancellationToken)
        {
            try
            {
                await attachmentStore.PutAsync(attachmentKey, new MemoryStream(Encoding.UTF8.GetBytes(jsonPatch.Value)), cancellationToken);
            }
            catch (Exception ex)
            {
                // Any exception, cancellation included, is logged and not rethrown, so callers
                // cannot tell whether the write succeeded.
                logger.Error(ex, "Failed to store json patch document");
            }
        }

        public async Task DeleteJsonPatch(string attachmentKey, CancellationToken cancellationToken)
        {
            await attachmentStore.DeleteAsync(attachmentKey, cancellationToken);
        }

        public async Task TryDeleteJsonPatch(string attachmentKey, CancellationToken cancellationToken)
        {
            try
            {
                await DeleteJsonPatch(attachmentKey, cancellationToken);
            }
            catch (Exception ex)
            {
                // A failed delete is only a warning here, because the exception from
                // DeleteJsonPatch is caught and not rethrown.
                logger.Warning(ex, "Could not delete json patch");
            }
        }
    }
}

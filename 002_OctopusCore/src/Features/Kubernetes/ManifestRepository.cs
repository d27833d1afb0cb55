/*
 * Stores, reads and deletes Kubernetes manifests as encrypted attachments addressed by a
 * caller-supplied key. Reads turn the stored text into a ManifestWithSensitiveValues, or return
 * null when the store yields no stream. Writes take the manifest as plain text and store its UTF-8
 * bytes.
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
    public class ManifestRepository : IManifestRepository
    {
        readonly IEncryptedAttachmentStore attachmentStore;
        readonly ILogger logger;

        public ManifestRepository(IEncryptedAttachmentStore attachmentStore, ILogger logger)
        {
            this.attachmentStore = attachmentStore;
            this.logger = logger;
        }

        /// <summary>
        /// Static and fixed, so callers can read this directory name without constructing a
        /// repository.
        /// </summary>
        public static string LiveObjectStatusRootEncryptedAttachmentDirectoryName => "LiveStatus";

        public bool Exists(string attachmentKey)
        {
            return attachmentStore.Exists(attachmentKey);
        }

        public async Task<ManifestWithSensitiveValues?> TryGetManifest(string attachmentKey, CancellationToken cancellationToken)
        {
            var stream = attachmentStore.Get(attachmentKey);
            // No stream for the key is logged as an error and reported as null instead of thrown.
            if (stream is null)
            {
                logger.Error("Failed to get manifest for {AttachmentKey}", attachmentKey);
                return null;
            }

            // Disposing the reader also disposes the store's stream once the text is read.
            using var reader = new StreamReader(stream);
            return (await reader.ReadToEndAsync(cancellationToken)).ToManifestWithSensitiveValues();
        }

        public async Task TryWriteManifest(string attachmentKey, string manifest, CancellationToken cancellationToken)
        {
            try
            {
                await attachmentStore.PutAsync(attachmentKey, new MemoryStream(Encoding.UTF8.GetBytes(manifest)), cancellationToken);
            }
            catch (Exception ex)
            {
                // Failures, cancellation included, are logged and not rethrown, so a failed write
                // is invisible to the caller.
                logger.Error(ex, "Failed to store manifest");
            }
        }

        /// <summary>
        /// Unlike the write, deletion lets any exception from the store reach the caller.
        /// </summary>
        public async Task DeleteManifest(string attachmentKey, CancellationToken cancellationToken)
        {
            await attachmentStore.DeleteAsync(attachmentKey, cancellationToken);
        }
    }
}

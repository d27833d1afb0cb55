/*
 * Persists Kubernetes manifests as UTF-8 YAML text in the encrypted attachment store, keyed by
 * each ManifestAttachmentKey's store key. Every load, write and delete opens a tracing activity
 * tagged with the key. Loads and writes also tag the manifest size in UTF-8 bytes. A missing
 * stream on load is logged and returned as null, and a failed put is logged and swallowed.
 * TryDeleteManyManifests deletes keys one at a time through TryDeleteManifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Artifacts;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.MessageContracts.Features.Kubernetes.KubernetesTinyTypes;
using Serilog;

namespace Octopus.Core.Features.Kubernetes
{
    public class AttachmentStoreManifestRepository : IAttachmentStoreManifestRepository
    {
        readonly IEncryptedAttachmentStore attachmentStore;
        readonly ILogger logger;
        
        public static string? LiveObjectStatusRootEncryptedAttachmentDirectoryName => "LiveStatus";

        public AttachmentStoreManifestRepository(IEncryptedAttachmentStore attachmentStore, ILogger logger)
        {
            this.attachmentStore = attachmentStore;
            this.logger = logger;
        }

        public bool Exists(ManifestAttachmentKey key)
        {
            return attachmentStore.Exists(key.AttachmentStoreKey);
        }

        public async Task<ManifestWithSensitiveValues?> TryGetManifest(ManifestAttachmentKey key,
            CancellationToken cancellationToken)
        {
            // StartActivity gives null when nothing is listening, which is why each tag call uses
            // the null-conditional operator.
            using var activity = ActivitySources.Default.StartActivity("Loading Kubernetes Manifest");
            activity?.SetTag("kubernetes.manifest.attachment_key", key);
            
            var stream = attachmentStore.Get(key.AttachmentStoreKey);
            if (stream is null)
            {
                logger.Error("Failed to get manifest for {AttachmentKey}", key);
                return null;
            }

            // Disposing the reader also disposes the stream returned by the store.
            using var reader = new StreamReader(stream);
            var yaml = await reader.ReadToEndAsync(cancellationToken);
            // The size tag counts UTF-8 bytes, not characters: the YAML "name: é" is 7 characters
            // but 8 bytes.
            activity?.SetTag("kubernetes.manifest.size_in_bytes",Encoding.UTF8.GetByteCount(yaml));
            return yaml.ToManifestWithSensitiveValues();
        }

        public async Task TryWriteManifest(ManifestAttachmentKey key, ManifestWithSensitiveValues manifest,
            CancellationToken cancellationToken)
        {
            using var activity = ActivitySources.Default.StartActivity("Writing Kubernetes Manifest");
            activity?.SetTag("kubernetes.manifest.attachment_key", key);
            // Encoding runs before the try block, so the size tag is set even when the put fails,
            // and an exception from encoding is not caught here.
            var asBytes = Encoding.UTF8.GetBytes(manifest.Value);
            activity?.SetTag("kubernetes.manifest.size_in_bytes",asBytes.Length);

            try
            {
                await attachmentStore.PutAsync(key.AttachmentStoreKey, new MemoryStream(asBytes), cancellationToken);
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to store manifest");
            }
        }

        public async Task TryDeleteManifest(ManifestAttachmentKey key, CancellationToken cancellationToken)
        {
            using var activity = ActivitySources.Default.StartActivity("Deleting Kubernetes Manifest");
            activity?.SetTag("kubernetes.manifest.attachment_key", key);
            await attachmentStore.DeleteAsync(key.AttachmentStoreKey, cancellationToken);
        }

        public async Task TryDeleteManyManifests(ICollection<ManifestAttachmentKey> keys, CancellationToken cancellationToken)
        {
            // Deletes run in sequence, each awaited before the next key starts; an empty
            // collection does nothing.
            foreach (var key in keys)
            {
                await TryDeleteManifest(key, cancellationToken);
            }
        }
    }
}

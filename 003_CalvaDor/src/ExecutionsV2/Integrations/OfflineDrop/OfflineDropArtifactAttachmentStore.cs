/*
 * Packs every file under a staging directory into a Deflate-compressed zip and writes it straight
 * to the file behind an attachment, so the attachment store supplies the path and this class
 * supplies the content.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Artifacts;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using SharpCompress.Archives;
using SharpCompress.Archives.Zip;
using SharpCompress.Common;
using SharpCompressWriterOptions = SharpCompress.Writers.Zip.ZipWriterOptions;

namespace CalvaDor.ExecutionsV2.Integrations.OfflineDrop
{
    public class OfflineDropArtifactAttachmentStore
    {
        IAttachmentStore attachmentStore;

        public OfflineDropArtifactAttachmentStore(IAttachmentStore attachmentStore)
        {
            this.attachmentStore = attachmentStore;
        }

        /// <summary>
        /// The staging directory is read only inside the callback, so it must still exist when the
        /// store runs it; FileMode.Create truncates any existing file at the path, so a rerun for
        /// the same key replaces the archive rather than appending to it.
        /// </summary>
        public async Task CreateZipArchive(ContentAttachmentKey contentAttachmentKey, string stagingDirectory, CancellationToken token)
        {
            await attachmentStore.ActOnFileDirectly(contentAttachmentKey.Value,
                async (filePath, ct) =>
                {
                    using var sharpCompressZipArchive = (ZipArchive)ZipArchive.CreateArchive();
                    await using var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
                    sharpCompressZipArchive.AddAllFromDirectory(stagingDirectory);
                    await sharpCompressZipArchive.SaveToAsync(fileStream, new SharpCompressWriterOptions(CompressionType.Deflate), ct);
                }, token);
        }
    }
}

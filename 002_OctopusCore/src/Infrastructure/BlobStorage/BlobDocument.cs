using System.ComponentModel.DataAnnotations.Schema;
using Octopus.Core.Model;
using Octopus.Data.Model;

namespace Octopus.Core.Infrastructure.BlobStorage
{
    [Table("Blob")]
    public class BlobDocument : Aggregate, ICanBePersisted, IId
    {
        /// <summary>
        /// Takes an already wrapped array; the public constructor wraps raw bytes.
        /// </summary>
        protected BlobDocument(string id, string extensionId, string blobId, SensitiveByteArray blob)
        {
            Id = id;
            ExtensionId = extensionId;
            BlobId = blobId;
            Blob = blob;
        }

        public BlobDocument(string id, string extensionId, string blobId, byte[] blob) : this(id, extensionId, blobId, new SensitiveByteArray(blob))
        {
        }

        // Primary Keys consist of ExtensionId+BlobId. ExtensionId is the 'category' of the Blob, for
        // example CaasExtension or TerraformStateFiles. The BlobId is a unique ID within that category.
        public string Id { get; protected set; } // Not used. Only needed because of ICanBePersisted. Value will be ExtensionId+BlobId.
        public string ExtensionId { get; protected set; }
        public string BlobId { get; protected set; }

        public SensitiveByteArray Blob { get; protected set; }

        public void ChangeBlob(byte[] newBlob)
        {
            // Replaces the wrapper instead of mutating the existing bytes.
            Blob = new SensitiveByteArray(newBlob);
        }
    }
}

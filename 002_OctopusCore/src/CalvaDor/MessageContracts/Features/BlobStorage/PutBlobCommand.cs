using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.BlobStorage;

/// <summary>
/// Stores a blob for an extension under the blob's id, replacing any blob stored there before.
/// </summary>
[MessageContract]
public class PutBlobCommand : ICommand<PutBlobCommand, PutBlobResponse>, ISystemScoped
{
    protected PutBlobCommand()
    {
    }

    public PutBlobCommand(string extensionId, string blobId, byte[] blob)
    {
        ExtensionId = extensionId;
        BlobId = blobId;
        Blob = blob;
    }

    [Required]
    public string ExtensionId { get; set; } = default!;

    [Required]
    public string BlobId { get; set; } = default!;

    [Required]
    public byte[] Blob { get; set; } = default!;
}

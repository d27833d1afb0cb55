/*
 * Command message naming one blob by the id of the extension that owns it and its own id,
 * system-scoped rather than tied to a space.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.BlobStorage;

/// <summary>
/// Deletes one blob an extension stored.
/// </summary>
[MessageContract]
public class DeleteBlobCommand : ICommand<DeleteBlobCommand, DeleteBlobResponse>, ISystemScoped
{
    protected DeleteBlobCommand()
    {
    }

    public DeleteBlobCommand(string extensionId, string blobId)
    {
        ExtensionId = extensionId;
        BlobId = blobId;
    }

    [Required]
    public string ExtensionId { get; set; } = default!;

    [Required]
    public string BlobId { get; set; } = default!;
}

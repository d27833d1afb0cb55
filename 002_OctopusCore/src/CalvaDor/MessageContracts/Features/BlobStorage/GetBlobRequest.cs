using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.BlobStorage;

/// <summary>
/// Reads one blob an extension stored, by the extension's id and the blob's id.
/// </summary>
[MessageContract]
public class GetBlobRequest : IRequest<GetBlobRequest, GetBlobResponse>, ISystemScoped
{
    protected GetBlobRequest()
    {
    }

    public GetBlobRequest(string extensionId, string blobId)
    {
        ExtensionId = extensionId;
        BlobId = blobId;
    }

    [Required]
    public string ExtensionId { get; set; } = default!;

    [Required]
    public string BlobId { get; set; } = default!;
}

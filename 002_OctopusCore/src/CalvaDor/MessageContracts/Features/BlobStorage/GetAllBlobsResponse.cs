using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.BlobStorage;

/// <summary>
/// The contents of every blob of the extension.
/// </summary>
[MessageContract]
public class GetAllBlobsResponse
{
    protected GetAllBlobsResponse()
    {
    }

    public GetAllBlobsResponse(byte[][] blobs)
    {
        Blobs = blobs;
    }

    [Required]
    public byte[][] Blobs { get; set; } = default!;
}

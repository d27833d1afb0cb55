using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.BlobStorage;

/// <summary>
/// The contents of the blob that was asked for.
/// </summary>
[MessageContract]
public class GetBlobResponse
{
    protected GetBlobResponse()
    {
    }

    public GetBlobResponse(byte[] blob)
    {
        Blob = blob;
    }

    [Required]
    public byte[] Blob { get; set; } = default!;
}

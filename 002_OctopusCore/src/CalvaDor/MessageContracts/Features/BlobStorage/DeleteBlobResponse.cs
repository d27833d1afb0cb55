namespace CalvaDor.MessageContracts.Features.BlobStorage;

/// <summary>
/// The blob is gone.
/// </summary>
[MessageContract]
public class DeleteBlobResponse
{
}

namespace CalvaDor.MessageContracts.Features.BlobStorage;

/// <summary>
/// The blob is stored.
/// </summary>
[MessageContract]
public class PutBlobResponse
{
}

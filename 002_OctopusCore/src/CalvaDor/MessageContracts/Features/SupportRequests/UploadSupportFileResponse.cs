namespace CalvaDor.MessageContracts.Features.SupportRequests;

/// <summary>
/// The stored file's metadata, which the support request sends back to attach the file.
/// </summary>
[MessageContract]
public class UploadSupportFileResponse
{
    protected UploadSupportFileResponse()
    {
    }

    public UploadSupportFileResponse(SupportFileMetadata supportFileMetadata)
    {
        SupportFileMetadata = supportFileMetadata;
    }

    public SupportFileMetadata SupportFileMetadata { get; set; } = default!;
}

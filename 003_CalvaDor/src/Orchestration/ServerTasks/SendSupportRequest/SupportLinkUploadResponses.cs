using System.Security.Cryptography;

namespace CalvaDor.Orchestration.ServerTasks.SendSupportRequest
{
    // Response from StartUploadFile - contains upload configuration
    record SupportLinkStartUploadResponse(
        string SupportFileId,
        string FileUploadUrl);

    // Response from CompleteUploadFile - contains file metadata
    record SupportLinkUploadFileInfo(
        string SupportFileId,
        string FileUploadUrl,
        string FileName);
}

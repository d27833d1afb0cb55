using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.SupportRequests;

/// <summary>
/// Stores one file to be attached to a later support request.
/// </summary>
[MessageContract]
public class UploadSupportFileCommand : ICommand<UploadSupportFileCommand, UploadSupportFileResponse>, ISystemScoped
{
    protected UploadSupportFileCommand()
    {
    }

    public UploadSupportFileCommand(FileUploadRequest file)
    {
        File = file;
    }

    [Required]
    public FileUploadRequest File { get; set; } = default!;
}

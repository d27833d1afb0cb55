using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.SupportRequests;

/// <summary>
/// Raises a support request from inside the application, with optional CC recipients, uploaded
/// files and a system report.
/// </summary>
[MessageContract]
public class CreateSupportRequestCommand : ICommand<CreateSupportRequestCommand, CreateSupportRequestResponse>, ISystemScoped
{
    [Required]
    public string Subject { get; set; } = default!;

    [Required]
    public string Description { get; set; } = default!;

    [Required]
    public string UserName { get; set; } = default!;

    [Required]
    public string UserEmail { get; set; } = default!;

    [Optional]
    public bool IncludeSystemReport { get; set; }

    [Optional]
    public List<string> CcRecipients { get; set; } = new();

    [Optional]
    public IList<SupportFileMetadata> UploadedFileMetadata { get; set; } = new List<SupportFileMetadata>();
}

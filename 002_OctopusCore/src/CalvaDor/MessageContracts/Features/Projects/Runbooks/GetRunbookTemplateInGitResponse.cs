using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks;

/// <summary>
/// Wraps the runbook's run template.
/// </summary>
[MessageContract]
public class GetRunbookTemplateInGitResponse
{
    protected GetRunbookTemplateInGitResponse()
    {
    }

    public GetRunbookTemplateInGitResponse(RunbookRunTemplateResource resource)
    {
        Resource = resource;
    }

    [Required]
    public RunbookRunTemplateResource Resource { get; set; } = null!;
}

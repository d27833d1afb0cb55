/*
 * Wraps one RunbookRunTemplateResource as the reply to GetRunbookTemplateInGitRequest.
 */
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

    /// <summary>
    /// The parameter is named resource but is stored in RunbookRunTemplate.
    /// </summary>
    public GetRunbookTemplateInGitResponse(RunbookRunTemplateResource resource)
    {
        RunbookRunTemplate = resource;
    }

    /// <summary>
    /// Null until assigned when the protected constructor is used.
    /// </summary>
    [Required]
    public RunbookRunTemplateResource RunbookRunTemplate { get; set; } = null!;
}

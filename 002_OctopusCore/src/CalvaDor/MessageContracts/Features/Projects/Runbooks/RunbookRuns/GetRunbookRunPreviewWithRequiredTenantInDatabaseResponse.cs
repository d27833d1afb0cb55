/*
 * Wraps one RunbookRunPreviewResource as a reply message.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

/// <summary>
/// Wraps the runbook run preview.
/// </summary>
[MessageContract]
public class GetRunbookRunPreviewWithRequiredTenantInDatabaseResponse
{
    protected GetRunbookRunPreviewWithRequiredTenantInDatabaseResponse()
    {
    }

    /// <summary>
    /// The parameter resource is stored in RunbookRunPreview.
    /// </summary>
    public GetRunbookRunPreviewWithRequiredTenantInDatabaseResponse(RunbookRunPreviewResource resource)
    {
        RunbookRunPreview = resource;
    }

    /// <summary>
    /// Null until assigned when the protected constructor is used.
    /// </summary>
    [Required]
    public RunbookRunPreviewResource RunbookRunPreview { get; set; } = null!;
}

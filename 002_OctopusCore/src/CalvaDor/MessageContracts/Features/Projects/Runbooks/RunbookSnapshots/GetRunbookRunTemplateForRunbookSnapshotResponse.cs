/*
 * Carries one runbook run template back to the caller as a message contract; the public
 * constructor sets it, and the protected one leaves it unset.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;

/// <summary>
/// Wraps the snapshot's run template.
/// </summary>
[MessageContract]
public class GetRunbookRunTemplateForRunbookSnapshotResponse
{
    protected GetRunbookRunTemplateForRunbookSnapshotResponse()
    {
    }

    public GetRunbookRunTemplateForRunbookSnapshotResponse(RunbookRunTemplateResource resource)
    {
        RunbookRunTemplate = resource;
    }

    /// <summary>
    /// Marked required, but with the null-forgiving default an instance built by the protected
    /// constructor holds null here until it is assigned.
    /// </summary>
    [Required]
    public RunbookRunTemplateResource RunbookRunTemplate { get; set; } = null!;
}

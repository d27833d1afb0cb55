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
        Resource = resource;
    }

    [Required]
    public RunbookRunTemplateResource Resource { get; set; } = null!;
}

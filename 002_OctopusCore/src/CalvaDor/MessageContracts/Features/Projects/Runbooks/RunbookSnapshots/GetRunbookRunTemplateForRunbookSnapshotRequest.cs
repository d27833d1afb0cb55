using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;

/// <summary>
/// Reads the run template of a runbook snapshot: where it may be run, and whether the process or variables changed since the snapshot. With a project id, a project keeping its runbooks in Git is refused.
/// </summary>
[MessageContract]
public class GetRunbookRunTemplateForRunbookSnapshotRequest : IRequest<GetRunbookRunTemplateForRunbookSnapshotRequest, GetRunbookRunTemplateForRunbookSnapshotResponse>, ISpaceScoped
{
    protected GetRunbookRunTemplateForRunbookSnapshotRequest()
    {
    }

    public GetRunbookRunTemplateForRunbookSnapshotRequest(SpaceId spaceId, RunbookSnapshotId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public RunbookSnapshotId Id { get; set; } = null!;

    [Optional]
    public ProjectId? ProjectId { get; set; }
}

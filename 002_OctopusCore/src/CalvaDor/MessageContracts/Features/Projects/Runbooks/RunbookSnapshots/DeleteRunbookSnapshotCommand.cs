using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;

/// <summary>
/// Deletes one runbook snapshot of a space and records the deletion; snapshots of runbooks kept in Git are refused.
/// </summary>
[MessageContract]
public class DeleteRunbookSnapshotCommand : ICommand<DeleteRunbookSnapshotCommand, DeleteRunbookSnapshotResponse>, ISpaceScoped
{
    protected DeleteRunbookSnapshotCommand()
    {
    }

    public DeleteRunbookSnapshotCommand(SpaceId spaceId, RunbookSnapshotId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public RunbookSnapshotId Id { get; set; } = default!;
}

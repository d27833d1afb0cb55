/*
 * Names one runbook snapshot by its space and its snapshot id. Its request interface names
 * GetRunbookSnapshotByIdResponse as the reply.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;

/// <summary>
/// Reads one runbook snapshot of a space by its id.
/// </summary>
[MessageContract]
public class GetRunbookSnapshotByIdRequest : IRequest<GetRunbookSnapshotByIdRequest, GetRunbookSnapshotByIdResponse>, ISpaceScoped
{
    protected GetRunbookSnapshotByIdRequest()
    {
    }

    /// <summary>
    /// Both ids must be given. The space id comes first and the snapshot id second, which is the
    /// reverse of the tenant requests.
    /// </summary>
    public GetRunbookSnapshotByIdRequest(SpaceId spaceId, RunbookSnapshotId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public RunbookSnapshotId Id { get; set; } = default!;
}

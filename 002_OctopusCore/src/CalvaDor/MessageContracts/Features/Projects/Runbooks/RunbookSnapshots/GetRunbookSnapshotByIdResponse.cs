/*
 * Returns the snapshot that GetRunbookSnapshotByIdRequest names as its reply.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;

/// <summary>
/// The runbook snapshot that was asked for.
/// </summary>
[MessageContract]
public class GetRunbookSnapshotByIdResponse
{
    protected GetRunbookSnapshotByIdResponse()
    {
    }

    public GetRunbookSnapshotByIdResponse(RunbookSnapshotResource runbookSnapshot)
    {
        RunbookSnapshot = runbookSnapshot;
    }

    /// <summary>
    /// Only the public constructor sets this, so an instance built by the protected one holds null
    /// behind the default! until it is assigned.
    /// </summary>
    [Required]
    public RunbookSnapshotResource RunbookSnapshot { get; set; } = default!;
}

/*
 * Returns a ReleaseResource as the reply message after the snapshot update.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.Releases;

/// <summary>
/// The release with its refreshed snapshot.
/// </summary>
[MessageContract]
public class UpdateReleaseVariablesSnapshotResponseV1
{
    protected UpdateReleaseVariablesSnapshotResponseV1()
    {
    }

    public UpdateReleaseVariablesSnapshotResponseV1(ReleaseResource resource)
    {
        Resource = resource;
    }

    /// <summary>
    /// Null until assigned when the protected constructor is used.
    /// </summary>
    [Required]
    public ReleaseResource Resource { get; set; } = null!;
}

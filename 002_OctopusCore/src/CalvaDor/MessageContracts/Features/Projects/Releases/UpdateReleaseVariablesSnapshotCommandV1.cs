using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects.Releases;

/// <summary>
/// Takes a fresh snapshot of the project and library variables into a release.
/// </summary>
[MessageContract]
public class UpdateReleaseVariablesSnapshotCommandV1 : ICommand<UpdateReleaseVariablesSnapshotCommandV1, UpdateReleaseVariablesSnapshotResponseV1>, ISpaceScoped
{
    protected UpdateReleaseVariablesSnapshotCommandV1()
    {
    }

    public UpdateReleaseVariablesSnapshotCommandV1(SpaceId spaceId, ReleaseId releaseId)
    {
        SpaceId = spaceId;
        ReleaseId = releaseId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ReleaseId ReleaseId { get; set; } = null!;
}

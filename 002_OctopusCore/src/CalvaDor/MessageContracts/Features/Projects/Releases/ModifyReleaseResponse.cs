using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.Releases;

/// <summary>
/// Wraps the release as it is after the change.
/// </summary>
[MessageContract]
public class ModifyReleaseResponse
{
    protected ModifyReleaseResponse()
    {
    }

    public ModifyReleaseResponse(ReleaseResource release)
    {
        Release = release;
    }

    [Required]
    public ReleaseResource Release { get; set; } = null!;
}

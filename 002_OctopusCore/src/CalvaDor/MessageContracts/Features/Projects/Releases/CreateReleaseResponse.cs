/*
 * Wraps the release created, as one required resource set through the constructor.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.Releases;

/// <summary>
/// Wraps the release that was created.
/// </summary>
[MessageContract]
public class CreateReleaseResponse
{
    protected CreateReleaseResponse()
    {
    }

    public CreateReleaseResponse(ReleaseResource release)
    {
        Release = release;
    }

    /// <summary>
    /// Null until the constructor or a setter fills it.
    /// </summary>
    [Required]
    public ReleaseResource Release { get; set; } = null!;
}

/*
 * Carries the ReleaseResource returned for GetReleaseByIdRequest.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Versioning;

namespace CalvaDor.MessageContracts.Features.Projects.Releases;

/// <summary>
/// The release that was asked for.
/// </summary>
[MessageContract]
public class GetReleaseByIdResponse
{
    protected GetReleaseByIdResponse()
    {
    }

    public GetReleaseByIdResponse(ReleaseResource release)
    {
        Release = release;
    }

    /// <summary>
    /// Null until assigned if built through the protected constructor.
    /// </summary>
    [Required]
    public ReleaseResource Release { get; set; } = default!;
}

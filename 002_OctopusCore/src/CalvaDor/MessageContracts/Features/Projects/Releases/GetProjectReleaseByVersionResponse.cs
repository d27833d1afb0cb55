using System.ComponentModel.DataAnnotations;
using Octopus.Versioning;

namespace CalvaDor.MessageContracts.Features.Projects.Releases;

/// <summary>
/// The release of the project with that version.
/// </summary>
[MessageContract]
public class GetProjectReleaseByVersionResponse
{
    protected GetProjectReleaseByVersionResponse()
    {
    }

    public GetProjectReleaseByVersionResponse(ReleaseResource resource)
    {
        Resource = resource;
    }

    [Required]
    public ReleaseResource Resource { get; set; } = default!;
}

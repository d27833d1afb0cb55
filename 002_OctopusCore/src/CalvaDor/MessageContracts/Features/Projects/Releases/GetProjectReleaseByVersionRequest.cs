using System.ComponentModel.DataAnnotations;
using Octopus.Versioning;

namespace CalvaDor.MessageContracts.Features.Projects.Releases;

/// <summary>
/// Finds the release of a project, named by its name, that has the given version; a version the project has no release for is not found.
/// </summary>
[MessageContract]
public class GetProjectReleaseByVersionRequest : IRequest<GetProjectReleaseByVersionRequest, GetProjectReleaseByVersionResponse>
{
    protected GetProjectReleaseByVersionRequest()
    {
    }

    public GetProjectReleaseByVersionRequest(ProjectName projectName, IVersion version)
    {
        ProjectName = projectName;
        Version = version;
    }

    [Required]
    public ProjectName ProjectName { get; set; } = default!;

    [Required]
    public IVersion Version { get; set; } = default!;
}

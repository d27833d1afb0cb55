using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.MessageContracts.Features.ProjectGroups;

/// <summary>
/// A page of the projects in a project group, with the links of the pages beside it.
/// </summary>
[MessageContract]
public class GetProjectGroupProjectsResponse
{
    protected GetProjectGroupProjectsResponse()
    {
    }

    public GetProjectGroupProjectsResponse(ResourceCollection<ProjectResource> projects)
    {
        Projects = projects;
    }

    [Required]
    public ResourceCollection<ProjectResource> Projects { get; set; } = default!;
}

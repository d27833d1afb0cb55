using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// The projects found.
/// </summary>
[MessageContract]
public class GetProjectsResponse
{
    protected GetProjectsResponse()
    {
    }

    public GetProjectsResponse(ProjectResource[] resources)
    {
        Resources = resources;
    }

    [Required]
    public ProjectResource[] Resources { get; set; } = [];
}

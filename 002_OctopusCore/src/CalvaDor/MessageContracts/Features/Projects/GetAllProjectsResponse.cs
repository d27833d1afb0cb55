using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// The projects that were listed, each with its deployment settings copied on when kept in the database.
/// </summary>
[MessageContract]
public class GetAllProjectsResponse
{
    protected GetAllProjectsResponse()
    {
    }

    public GetAllProjectsResponse(ProjectResource[] projects)
    {
        Projects = projects;
    }

    [Required]
    public ProjectResource[] Projects { get; set; } = [];
}

using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Wraps the project that was found.
/// </summary>
[MessageContract]
public class GetProjectResponse
{
    protected GetProjectResponse()
    {
    }

    public GetProjectResponse(ProjectResource resource)
    {
        Resource = resource;
    }

    [Required]
    public ProjectResource Resource { get; set; } = null!;
}

using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// The project that carries the name asked for.
/// </summary>
[MessageContract]
public class GetProjectByNameResponse
{
    protected GetProjectByNameResponse()
    {
    }

    public GetProjectByNameResponse(ProjectResource resource)
    {
        Resource = resource;
    }

    [Required]
    public ProjectResource Resource { get; set; } = default!;
}

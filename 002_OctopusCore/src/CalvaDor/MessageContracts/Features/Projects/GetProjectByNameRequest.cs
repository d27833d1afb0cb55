using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Reads one project by its exact name; none or more than one is an error.
/// </summary>
[MessageContract]
public class GetProjectByNameRequest : IRequest<GetProjectByNameRequest, GetProjectByNameResponse>
{
    protected GetProjectByNameRequest()
    {
    }

    public GetProjectByNameRequest(ProjectName name)
    {
        Name = name;
    }

    [Required]
    public ProjectName Name { get; set; } = default!;
}

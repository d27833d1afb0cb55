/*
 * Response wrapping the full project resource for the by-id-or-slug request; only the
 * parameterless constructor leaves it null.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.MessageContracts;

[MessageContract]
public class GetProjectByIdOrSlugResponse
{
    protected GetProjectByIdOrSlugResponse()
    {
    }
    
    public GetProjectByIdOrSlugResponse(ProjectResource projectResource)
    {
        ProjectResource = projectResource;
    }

    [Required]
    public ProjectResource ProjectResource { get; set; } = null!;
}

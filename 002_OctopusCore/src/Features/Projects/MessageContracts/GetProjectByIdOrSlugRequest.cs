/*
 * Request for a single project in a space, answered by GetProjectByIdOrSlugResponse. Both the
 * space and the project identifier are required and are set together by the public constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Projects.MessageContracts;

[MessageContract]
public class GetProjectByIdOrSlugRequest : IRequest<GetProjectByIdOrSlugRequest, GetProjectByIdOrSlugResponse>, ISpaceScoped
{
    protected GetProjectByIdOrSlugRequest()
    {
        
    }
    
    public GetProjectByIdOrSlugRequest(SpaceId spaceId, ProjectId projectId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ProjectId ProjectId { get; set; } = null!;
}

/*
 * Request for a project's Git tags, answered by GetTagsByProjectResponse with a tag collection.
 * Only the space and project are required, while name search and paging are optional and are set
 * after construction.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Projects.MessageContracts;

[MessageContract]
public class GetTagsByProjectRequest : IRequest<GetTagsByProjectRequest, GetTagsByProjectResponse>, IOptionalPaginationRequest, ISpaceScoped
{
    protected GetTagsByProjectRequest()
    {
    }

    public GetTagsByProjectRequest(SpaceId spaceId, ProjectId projectId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ProjectId ProjectId { get; set; } = null!;
    
    [Optional]
    public string? SearchByName { get; set; }
    
    /// <summary>
    /// Nullable like Take, so a caller may omit paging altogether.
    /// </summary>
    [PaginationSkipValidator]
    [PaginationSkipDescription]
    [Optional]
    public int? Skip { get; set; }

    [PaginationTakeValidator]
    [PaginationTakeDescription]
    [Optional]
    public int? Take { get; set; }
}

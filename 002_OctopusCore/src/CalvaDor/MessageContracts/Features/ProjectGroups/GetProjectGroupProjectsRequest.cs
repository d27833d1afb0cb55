/*
 * Defines a paged request for the projects of one project group. The group is named by space and
 * id, and paging is left to the optional Skip and Take.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Model.Projects;

namespace CalvaDor.MessageContracts.Features.ProjectGroups;

/// <summary>
/// Lists a page of the projects in one project group, by name.
/// </summary>
[MessageContract]
public class GetProjectGroupProjectsRequest : IRequest<GetProjectGroupProjectsRequest, GetProjectGroupProjectsResponse>, IOptionalPaginationRequest, ISpaceScoped
{
    protected GetProjectGroupProjectsRequest()
    {
    }

    public GetProjectGroupProjectsRequest(SpaceId spaceId, ProjectGroupId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public ProjectGroupId Id { get; set; } = default!;

    /// <summary>
    /// Null when not given. The constructor never sets Skip or Take, so callers set them afterwards
    /// when they want a page.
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

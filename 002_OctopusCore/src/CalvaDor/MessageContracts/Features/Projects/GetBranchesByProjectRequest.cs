/*
 * Asks for a project's Git branches in a space; the constructor sets only the required ids, and
 * the name filter and paging values are set afterwards through their setters when wanted.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Lists the project's Git branches, optionally filtered by name, a page at a time.
/// </summary>
[MessageContract]
public class GetBranchesByProjectRequest : IRequest<GetBranchesByProjectRequest, GetBranchesByProjectResponse>, IOptionalPaginationRequest, ISpaceScoped
{
    protected GetBranchesByProjectRequest()
    {
    }

    public GetBranchesByProjectRequest(SpaceId spaceId, ProjectId projectId)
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
    /// Skip and Take are nullable, so a caller that sets neither sends no paging values; their
    /// checks come from the pagination attributes.
    /// </summary>
    [PaginationSkipValidator, PaginationSkipDescription, Optional]
    public int? Skip { get; set; }

    [PaginationTakeValidator, PaginationTakeDescription, Optional]
    public int? Take { get; set; }
}

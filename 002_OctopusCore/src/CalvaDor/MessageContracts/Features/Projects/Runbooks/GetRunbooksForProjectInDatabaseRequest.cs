/*
 * Requests a page of one project's runbooks in a space, with optional name text and tag lists to
 * include or exclude. The constructor sets only space and project.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks;

/// <summary>
/// Lists one page of a project's runbooks kept in the database, ordered by name, narrowed by partial name and tags.
/// </summary>
[MessageContract]
public class GetRunbooksForProjectInDatabaseRequest : IRequest<GetRunbooksForProjectInDatabaseRequest, GetRunbooksForProjectInDatabaseResponse>, ISpaceScoped, IOptionalPaginationRequest
{
    protected GetRunbooksForProjectInDatabaseRequest()
    {
    }

    public GetRunbooksForProjectInDatabaseRequest(SpaceId spaceId, ProjectId projectId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public ProjectId ProjectId { get; set; } = default!;

    /// <summary>
    /// Null when no name text is given.
    /// </summary>
    [Optional]
    public string? PartialName { get; set; }

    /// <summary>
    /// Both tag lists default to empty arrays and are null only if a caller assigns null.
    /// </summary>
    [Optional]
    public string[] RunbookTags { get; set; } = [];

    [Optional]
    public string[] ExcludedRunbookTags { get; set; } = [];

    /// <summary>
    /// Null when no offset or page size is given; the attributes add paging validation and
    /// description.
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

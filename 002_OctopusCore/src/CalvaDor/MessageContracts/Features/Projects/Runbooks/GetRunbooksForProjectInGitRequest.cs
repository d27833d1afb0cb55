/*
 * Lists a project's runbooks at a GitUnknownRef, with the same filters and paging as
 * GetRunbooksForProjectInDatabaseRequest. The constructor sets the space, the project and the
 * reference.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks;

/// <summary>
/// Lists one page of a project's runbooks at a Git reference, ordered by name, narrowed by partial name and tags.
/// </summary>
[MessageContract]
public class GetRunbooksForProjectInGitRequest : IRequest<GetRunbooksForProjectInGitRequest, GetRunbooksForProjectInGitResponse>, ISpaceScoped, IOptionalPaginationRequest
{
    protected GetRunbooksForProjectInGitRequest()
    {
    }

    public GetRunbooksForProjectInGitRequest(SpaceId spaceId, ProjectId projectId, GitUnknownRef gitRef)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        GitRef = gitRef;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public ProjectId ProjectId { get; set; } = default!;

    [Required]
    public GitUnknownRef GitRef { get; set; } = default!;

    /// <summary>
    /// Null when no name text is given.
    /// </summary>
    [Optional]
    public string? PartialName { get; set; }

    /// <summary>
    /// Both tag lists start as empty arrays, so unset tag filters are empty rather than null.
    /// </summary>
    [Optional]
    public string[] RunbookTags { get; set; } = [];

    [Optional]
    public string[] ExcludedRunbookTags { get; set; } = [];

    /// <summary>
    /// Skip and Take stay null unless assigned; their attributes carry paging validation and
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

/*
 * Request for a list of branches of a Git dependency, with no GitRef, identified by project,
 * action name and Git dependency name. Release, runbook, snapshot and channel IDs give optional
 * context, and SearchByName narrows the list by a name fragment. Skip and Take page the results.
 * As an IOptionalPaginationRequest its paging values are nullable, unlike the plain int paging of
 * GetCommonTemplateValuesForProjectBffRequest.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts;

[MessageContract]
public class GetBranchesForGitDependencyBffInDatabaseRequest : IRequest<GetBranchesForGitDependencyBffInDatabaseRequest, GetBranchesForGitDependencyBffInDatabaseResponse>, IGetGitResourcesForGitDependencyRequest, IOptionalPaginationRequest
{
    protected GetBranchesForGitDependencyBffInDatabaseRequest()
    {
    }
    
    /// <summary>
    /// Sets only the four required values; the context IDs, search and paging stay null until
    /// assigned.
    /// </summary>
    public GetBranchesForGitDependencyBffInDatabaseRequest(SpaceId spaceId, ProjectId projectId, string actionName, string gitDependencyName)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        ActionName = actionName;
        GitDependencyName = gitDependencyName;
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public ProjectId ProjectId { get; set; }
    
    [Required]
    public string ActionName { get; set; }
    
    [Required]
    public string GitDependencyName { get; set; }
    
    /// <summary>
    /// The optional context IDs are never set by the constructor and default to null.
    /// </summary>
    [Optional]
    public ReleaseId? ReleaseId { get; set; }
    
    [Optional]
    public RunbookId? RunbookId { get; set; }
    
    [Optional]
    public RunbookSnapshotId? RunbookSnapshotId { get; set; }
    
    [Optional]
    public ChannelId? ChannelId { get; set; }
    
    [Optional]
    [Description("A partial or complete name to search on. This will perform a \"contains\" style match against the supplied name or name-fragment")]
    public string? SearchByName { get; set; }
    
    /// <summary>
    /// Nullable, so a request that leaves paging out can be told apart from one asking to skip 0.
    /// </summary>
    [Optional]
    [PaginationSkipValidator]
    [PaginationSkipDescription]
    public int? Skip { get; set; }

    /// <summary>
    /// Null when the caller gives no page size, which is distinct from an explicit Take of 0.
    /// </summary>
    [Optional]
    [PaginationTakeValidator]
    [PaginationTakeDescription]
    public int? Take { get; set; }
}

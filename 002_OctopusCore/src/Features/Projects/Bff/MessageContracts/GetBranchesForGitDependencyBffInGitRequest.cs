/*
 * Request for a list of branches of a Git dependency, sent together with a GitRef; apart from
 * GitRef it has the same members as the list request without one. The dependency is found through
 * the project, the action name and the Git dependency name. Release, runbook, snapshot and channel
 * IDs are optional context. SearchByName narrows the list by a name fragment, and the nullable
 * Skip and Take page the result, as IOptionalPaginationRequest allows.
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
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts;

[MessageContract]
public class GetBranchesForGitDependencyBffInGitRequest : IRequest<GetBranchesForGitDependencyBffInGitRequest, GetBranchesForGitDependencyBffInGitResponse>, IGetGitResourcesForGitDependencyRequest, IOptionalPaginationRequest
{
    protected GetBranchesForGitDependencyBffInGitRequest()
    {
    }
    
    /// <summary>
    /// Only the five required values are set; every optional member stays null until assigned.
    /// </summary>
    public GetBranchesForGitDependencyBffInGitRequest(SpaceId spaceId, ProjectId projectId, GitUnknownRef gitRef, string actionName, string gitDependencyName)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        GitRef = gitRef;
        ActionName = actionName;
        GitDependencyName = gitDependencyName;
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public ProjectId ProjectId { get; set; }
    
    /// <summary>
    /// Required here, and the one member that the list request without a GitRef lacks.
    /// </summary>
    [Required]
    public GitUnknownRef GitRef { get; set; }
    
    [Required]
    public string ActionName { get; set; }
    
    [Required]
    public string GitDependencyName { get; set; }
    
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
    /// Nullable, so a request that omits paging differs from one asking to skip 0.
    /// </summary>
    [Optional]
    [PaginationSkipValidator]
    [PaginationSkipDescription]
    public int? Skip { get; set; }

    /// <summary>
    /// Null when no page size is given, distinct from an explicit Take of 0.
    /// </summary>
    [Optional]
    [PaginationTakeValidator]
    [PaginationTakeDescription]
    public int? Take { get; set; }
}

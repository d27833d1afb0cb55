/*
 * Request for one named branch of a Git dependency, found through the project, the action name and
 * the Git dependency name. Unlike the InGit variant, it carries no GitRef. The optional RunbookId,
 * RunbookSnapshotId, ReleaseId and ChannelId add context and are left null by the constructor.
 * Both variants implement IGetBranchByNameForGitDependencyRequest, so shared code can take either
 * one.
 */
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
public class GetBranchByNameForGitDependencyBffInDatabaseRequest : IRequest<GetBranchByNameForGitDependencyBffInDatabaseRequest, GetBranchByNameForGitDependencyBffInDatabaseResponse>, IGetBranchByNameForGitDependencyRequest
{
    /// <summary>
    /// Protected, so outside code must use the full constructor.
    /// </summary>
    protected GetBranchByNameForGitDependencyBffInDatabaseRequest()
    {
    }
    
    public GetBranchByNameForGitDependencyBffInDatabaseRequest(SpaceId spaceId, ProjectId projectId, string actionName, string gitDependencyName, GitBranch branchName)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        ActionName = actionName;
        GitDependencyName = gitDependencyName;
        BranchName = branchName;
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public ProjectId ProjectId { get; set; }
    
    /// <summary>
    /// Not set by the constructor; assign it after creation when the lookup should carry runbook or
    /// snapshot context.
    /// </summary>
    [Optional]
    public RunbookId? RunbookId { get; set; }
    
    [Optional]
    public RunbookSnapshotId? RunbookSnapshotId { get; set; }
    
    [Required]
    public string ActionName { get; set; }
    
    [Required]
    public string GitDependencyName { get; set; }
    
    [Required]
    public GitBranch BranchName { get; set; }
    
    [Optional]
    public ReleaseId? ReleaseId { get; set; }
    
    [Optional]
    public ChannelId? ChannelId { get; set; }
}

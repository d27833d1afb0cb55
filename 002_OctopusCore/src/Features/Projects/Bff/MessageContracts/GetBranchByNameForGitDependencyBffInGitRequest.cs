/*
 * Request for one named branch of a Git dependency, sent together with a GitRef; apart from GitRef
 * it matches the request without one, field for field. The dependency is found through the
 * project, the action name and the Git dependency name. Runbook, snapshot, release and channel IDs
 * are optional context that the constructor leaves null. Implementing
 * IGetBranchByNameForGitDependencyRequest lets shared code accept either variant.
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
public class GetBranchByNameForGitDependencyBffInGitRequest : IRequest<GetBranchByNameForGitDependencyBffInGitRequest, GetBranchByNameForGitDependencyBffInGitResponse>, IGetBranchByNameForGitDependencyRequest
{
    /// <summary>
    /// Protected, so outside code must use the full constructor.
    /// </summary>
    protected GetBranchByNameForGitDependencyBffInGitRequest()
    {
    }
    
    /// <summary>
    /// GitRef comes third, between ProjectId and the action name, so the argument order differs
    /// from the request without a GitRef.
    /// </summary>
    public GetBranchByNameForGitDependencyBffInGitRequest(SpaceId spaceId, ProjectId projectId, GitUnknownRef gitRef, string actionName, string gitDependencyName, GitBranch branchName)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        GitRef = gitRef;
        ActionName = actionName;
        GitDependencyName = gitDependencyName;
        BranchName = branchName;
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public ProjectId ProjectId { get; set; }

    [Required]
    public GitUnknownRef GitRef { get; set; }
    
    /// <summary>
    /// Optional context that is never set by the constructor; it stays null until assigned.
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

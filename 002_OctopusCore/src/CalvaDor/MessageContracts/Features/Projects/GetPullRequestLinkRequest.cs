using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Asks for a link that opens a pull request from one branch into another on the project's Git host.
/// </summary>
[MessageContract]
public class GetPullRequestLinkRequest : IRequest<GetPullRequestLinkRequest, GetPullRequestLinkResponse>, ISpaceScoped
{
    protected GetPullRequestLinkRequest()
    {
    }

    public GetPullRequestLinkRequest(SpaceId spaceId, ProjectId projectId, GitBranch sourceBranch, GitBranch targetBranch)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        SourceBranch = sourceBranch;
        TargetBranch = targetBranch;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ProjectId ProjectId { get; set; } = null!;

    [Required]
    public GitBranch SourceBranch { get; set; } = null!;

    [Required]
    public GitBranch TargetBranch { get; set; } = null!;
}

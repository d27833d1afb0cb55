/*
 * Asks for one Git branch of a project by name within a space; all three values come through the
 * constructor and the reply is GetBranchByNameResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Looks up one Git branch in the project by its name.
/// </summary>
[MessageContract]
public class GetBranchByNameRequest : IRequest<GetBranchByNameRequest, GetBranchByNameResponse>, ISpaceScoped
{
    protected GetBranchByNameRequest()
    {
    }

    public GetBranchByNameRequest(SpaceId spaceId, ProjectId projectId, GitBranch branchName)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        BranchName = branchName;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ProjectId ProjectId { get; set; } = null!;

    /// <summary>
    /// Required like the ids, and starts null until set.
    /// </summary>
    [Required]
    public GitBranch BranchName { get; set; } = null!;
}

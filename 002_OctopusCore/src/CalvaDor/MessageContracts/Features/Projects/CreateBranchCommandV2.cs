/*
 * Defines the second version of the branch creation command, where the base is a GitRef rather
 * than a branch name, so the new branch can start from whatever reference that type holds. It
 * pairs with CreateBranchResponseV2.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Creates a branch of a version-controlled project's repository from a Git reference.
/// </summary>
[MessageContract]
public class CreateBranchCommandV2 : ICommand<CreateBranchCommandV2, CreateBranchResponseV2>, ISpaceScoped
{
    protected CreateBranchCommandV2()
    {
    }

    /// <summary>
    /// Parameters mirror the first version except the last, which is a GitRef.
    /// </summary>
    public CreateBranchCommandV2(SpaceId spaceId, ProjectId projectId, string newBranchName, GitRef baseGitRef)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        NewBranchName = newBranchName;
        BaseGitRef = baseGitRef;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public ProjectId ProjectId { get; set; } = default!;

    [Required]
    public string NewBranchName { get; set; } = default!;

    [Required]
    public GitRef BaseGitRef { get; set; } = default!;
}

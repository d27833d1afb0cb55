/*
 * Defines the first version of the branch creation command, where the new branch is cut from
 * another branch named as a plain string. It pairs with CreateBranchResponse, and the V2 command
 * takes a GitRef in place of the base name.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Creates a branch of a version-controlled project's repository from another branch. Retired: use CreateBranchCommandV2.
/// </summary>
[MessageContract]
public class CreateBranchCommand : ICommand<CreateBranchCommand, CreateBranchResponse>, ISpaceScoped
{
    protected CreateBranchCommand()
    {
    }

    /// <summary>
    /// The new name comes before the base name, and both are strings, so swapping the two arguments
    /// still compiles.
    /// </summary>
    public CreateBranchCommand(SpaceId spaceId, ProjectId projectId, string newBranchName, string currentBranchName)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        NewBranchName = newBranchName;
        CurrentBranchName = currentBranchName;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public ProjectId ProjectId { get; set; } = default!;

    [Required]
    public string NewBranchName { get; set; } = default!;

    [Required]
    public string CurrentBranchName { get; set; } = default!;
}

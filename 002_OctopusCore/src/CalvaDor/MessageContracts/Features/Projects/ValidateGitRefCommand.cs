using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Checks that a Git reference can be used with a version-controlled project. Retired: the V2 command tells the outcomes apart.
/// </summary>
[MessageContract]
public class ValidateGitRefCommand : ICommand<ValidateGitRefCommand, ValidateGitRefResponse>, ISpaceScoped
{
    protected ValidateGitRefCommand()
    {
    }

    public ValidateGitRefCommand(SpaceId spaceId, ProjectId projectId, GitUnknownRef gitRef)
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
}

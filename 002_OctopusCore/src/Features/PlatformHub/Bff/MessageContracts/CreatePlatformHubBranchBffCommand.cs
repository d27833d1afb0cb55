using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.PlatformHub.Bff.MessageContracts;

/// <summary>
/// The web front end's request to create a hub repository branch from an existing branch or commit.
/// </summary>
[MessageContract]
public class CreatePlatformHubBranchBffCommand : ICommand<CreatePlatformHubBranchBffCommand, CreatePlatformHubBranchBffResponse>, ISystemScoped
{
    /// <summary>
    /// Parameterless constructor for serialization only; callers use the other constructor.
    /// </summary>
    protected CreatePlatformHubBranchBffCommand()
    {
    }

    public CreatePlatformHubBranchBffCommand(string newBranchName, GitRef baseGitRef)
    {
        NewBranchName = newBranchName;
        BaseGitRef = baseGitRef;
    }

    /// <summary>
    /// The name of the new branch.
    /// </summary>
    [Required]
    public string NewBranchName { get; set; } = null!;

    /// <summary>
    /// The commit or branch that should be used as a base branch for the new branch.
    /// </summary>
    [Required]
    public GitRef BaseGitRef { get; set; } = null!;
}

/// <summary>
/// The branch that was created.
/// </summary>
[MessageContract]
public class CreatePlatformHubBranchBffResponse(GitBranchResource resource)
{
    public GitBranchResource Resource { get; set; } = resource;
}

using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.PlatformHub.MessageContracts;

/// <summary>
/// Creates a branch in the hub repository from an existing branch or commit, and returns the new
/// branch.
/// </summary>
[MessageContract]
public class CreatePlatformHubBranchCommand : ICommand<CreatePlatformHubBranchCommand, GitBranchResource>, ISystemScoped
{
    /// <summary>
    /// Parameterless constructor for serialization only; callers use the other constructor.
    /// </summary>
    protected CreatePlatformHubBranchCommand()
    {
    }

    public CreatePlatformHubBranchCommand(string newBranchName, GitRef baseGitRef)
    {
        NewBranchName = newBranchName;
        BaseGitRef = baseGitRef;
    }

    /// <summary>
    /// The name of the new branch.
    /// </summary>
    [Required]
    public string NewBranchName { get; set; }
    
    /// <summary>
    /// The commit or branch that should be used as a base branch for the new branch.
    /// </summary>
    [Required]
    public GitRef BaseGitRef { get; set; }
}

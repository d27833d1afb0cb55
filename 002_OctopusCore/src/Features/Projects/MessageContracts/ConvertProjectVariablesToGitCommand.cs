/*
 * Command asking to move a project's variables into Git within one space. Unlike the runbook
 * conversion, the commit message and target branch are required and are taken by the constructor.
 * Only the create-branch flag is left to set afterwards.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Projects.MessageContracts;

[MessageContract]
public class ConvertProjectVariablesToGitCommand : ICommand<ConvertProjectVariablesToGitCommand, ConvertProjectVariablesToGitResponse>, ISpaceScoped
{
    protected ConvertProjectVariablesToGitCommand()
    {
    }

    public ConvertProjectVariablesToGitCommand(SpaceId spaceId, ProjectId projectId, string commitMessage, GitBranch branch)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        CommitMessage = commitMessage;
        Branch = branch;
    }
    
    [Required]
    public SpaceId SpaceId { get; set; } = default!;
    
    [Required]
    public ProjectId ProjectId { get; set; } = default!;
    
    [Required]
    public string CommitMessage { get; set; } = default!;

    [Required]
    public GitBranch Branch { get; set; } = default!;

    /// <summary>
    /// Defaults to false when never set, since a plain bool cannot be absent.
    /// </summary>
    [Optional]
    public bool CreateBranch { get; set; }
}

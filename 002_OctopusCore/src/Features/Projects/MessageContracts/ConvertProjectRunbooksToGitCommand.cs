/*
 * Command asking to move a project's runbooks into Git within one space, answered by
 * ConvertProjectRunbooksToGitResponse. Only the space and project are required and taken by the
 * constructor. The commit message, branch and create-branch flag are set afterwards through their
 * setters.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Projects.MessageContracts;

[MessageContract]
public class ConvertProjectRunbooksToGitCommand : ICommand<ConvertProjectRunbooksToGitCommand, ConvertProjectRunbooksToGitResponse>, ISpaceScoped
{
    protected ConvertProjectRunbooksToGitCommand()
    {
    }

    public ConvertProjectRunbooksToGitCommand(SpaceId spaceId, ProjectId projectId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
    }
    
    [Required]
    public SpaceId SpaceId { get; set; } = default!;
    
    [Required]
    public ProjectId ProjectId { get; set; } = default!;
    
    [Optional]
    public string? CommitMessage { get; set; }

    [Optional] 
    public GitBranch? Branch { get; set; }

    /// <summary>
    /// Plain bool, so when never set it is false rather than absent.
    /// </summary>
    [Optional]
    public bool CreateBranch { get; set; }
}

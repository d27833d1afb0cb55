/*
 * Commands removal of a runbook from a project at a GitUnknownRef and replies with
 * DeleteRunbookInGitResponse. It also implements ICommitCommand.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks;

/// <summary>
/// Deletes a runbook of a project, and its snapshots, in one commit at a Git reference.
/// </summary>
[MessageContract]
public class DeleteRunbookInGitCommand : ICommand<DeleteRunbookInGitCommand, DeleteRunbookInGitResponse>, ISpaceScoped, ICommitCommand
{
    protected DeleteRunbookInGitCommand()
    {
    }

    /// <summary>
    /// Sets all four required values; ChangeDescription is left null unless assigned.
    /// </summary>
    public DeleteRunbookInGitCommand(SpaceId spaceId, ProjectId projectId, GitUnknownRef gitRef, RunbookId id)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        GitRef = gitRef;
        Id = id;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public ProjectId ProjectId { get; set; } = default!;

    [Required]
    public GitUnknownRef GitRef { get; set; } = default!;

    [Required]
    public RunbookId Id { get; set; } = default!;

    /// <summary>
    /// Optional text carried with this commit command; null when the caller gives none.
    /// </summary>
    [Optional]
    public string? ChangeDescription { get; set; }
}

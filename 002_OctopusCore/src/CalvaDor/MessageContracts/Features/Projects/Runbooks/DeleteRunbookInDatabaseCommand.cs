/*
 * Commands removal of one runbook in a space by RunbookId and replies with
 * DeleteRunbookInDatabaseResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks;

/// <summary>
/// Deletes a runbook kept in the database.
/// </summary>
[MessageContract]
public class DeleteRunbookInDatabaseCommand : ICommand<DeleteRunbookInDatabaseCommand, DeleteRunbookInDatabaseResponse>, ISpaceScoped
{
    protected DeleteRunbookInDatabaseCommand()
    {
    }

    /// <summary>
    /// Takes only the space and the runbook; ProjectId is not a parameter and stays null unless
    /// assigned.
    /// </summary>
    public DeleteRunbookInDatabaseCommand(SpaceId spaceId, RunbookId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public RunbookId Id { get; set; } = default!;

    /// <summary>
    /// Optional, so a command without it still passes the Required checks.
    /// </summary>
    [Optional]
    public ProjectId? ProjectId { get; set; }
}

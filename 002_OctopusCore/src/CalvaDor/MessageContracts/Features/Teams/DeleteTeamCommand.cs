using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Teams;

/// <summary>
/// Deletes one team by its id.
/// </summary>
[MessageContract]
public class DeleteTeamCommand : ICommand<DeleteTeamCommand, DeleteTeamResponse>
{
    protected DeleteTeamCommand()
    {
    }

    public DeleteTeamCommand(TeamId id)
    {
        Id = id;
    }

    [Required]
    public TeamId Id { get; set; } = null!;
}

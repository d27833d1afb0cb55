/*
 * Pairs a command to delete a space with an empty response. The command is system scoped rather
 * than space scoped.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Spaces;

/// <summary>
/// Deletes one space by its id.
/// </summary>
[MessageContract]
public class DeleteSpaceCommand : ICommand<DeleteSpaceCommand, DeleteSpaceResponse>, ISystemScoped
{
    protected DeleteSpaceCommand()
    {
    }

    public DeleteSpaceCommand(SpaceId id)
    {
        Id = id;
    }

    [Required]
    public SpaceId Id { get; set; } = default!;
}

/// <summary>
/// Carries no data; it has no members.
/// </summary>
[MessageContract]
public class DeleteSpaceResponse
{
}

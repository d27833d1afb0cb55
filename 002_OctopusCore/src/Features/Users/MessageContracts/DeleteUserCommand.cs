/*
 * Defines a system-scoped command that names the user to delete by a required UserId, and an empty
 * reply type with no fields.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Users.MessageContracts;

[MessageContract]
public class DeleteUserCommand : ICommand<DeleteUserCommand, DeleteUserResponse>, ISystemScoped
{
    protected DeleteUserCommand() { }

    public DeleteUserCommand(UserId id)
    {
        Id = id;
    }

    [Required]
    public UserId Id { get; set; }
}

[MessageContract]
public class DeleteUserResponse { }

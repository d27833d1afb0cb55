/*
 * System-scoped command that identifies, by its required id, the user role to delete.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.UserRoles.MessageContracts;

[MessageContract]
public class DeleteUserRoleCommand : ICommand<DeleteUserRoleCommand, DeleteUserRoleResponse>, ISystemScoped
{
    [Required]
    public UserRoleId Id { get; set; }
}

/*
 * Message contract for creating a system-scoped user role. Only the name is required. The
 * description and both permission lists are optional, and the lists start empty rather than null.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.UserRoles.MessageContracts;

[MessageContract]
public class CreateUserRoleCommand : ICommand<CreateUserRoleCommand, CreateUserRoleResponse>, ISystemScoped
{
    protected CreateUserRoleCommand() { }

    public CreateUserRoleCommand(string name)
    {
        Name = name;
    }

    [Required]
    public string Name { get; set; }

    [Optional]
    public string? Description { get; set; }

    [Optional]
    public List<Permission> GrantedSystemPermissions { get; set; } = new();

    [Optional]
    public List<Permission> GrantedSpacePermissions { get; set; } = new();
}

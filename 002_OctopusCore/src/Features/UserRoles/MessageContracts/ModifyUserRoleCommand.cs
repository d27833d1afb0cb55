/*
 * Command to change a user role identified by its required id, with an optional new name,
 * description, and granted system and space permissions.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.UserRoles.MessageContracts;

[MessageContract]
public class ModifyUserRoleCommand : ICommand<ModifyUserRoleCommand, ModifyUserRoleResponse>, ISystemScoped
{
    protected ModifyUserRoleCommand()
    {
    }

    public ModifyUserRoleCommand(UserRoleId id)
    {
        Id = id;
    }

    [Required] public UserRoleId Id { get; set; }

    [Optional] public string? Name { get; set; }

    [Optional] public string? Description { get; set; }

    /// <summary>
    /// Both permission lists start empty rather than null, so a command that omits them carries
    /// empty lists.
    /// </summary>
    [Optional] public List<Permission> GrantedSystemPermissions { get; set; } = new();

    [Optional] public List<Permission> GrantedSpacePermissions { get; set; } = new();
}

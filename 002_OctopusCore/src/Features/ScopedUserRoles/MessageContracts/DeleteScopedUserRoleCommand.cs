/*
 * Command to delete one scoped user role by its typed id, optionally within a space; its response
 * type is empty, so success returns no data.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Permissions;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ScopedUserRoles.MessageContracts
{
    [MessageContract]
    public class DeleteScopedUserRoleCommand : ICommand<DeleteScopedUserRoleCommand, DeleteScopedUserRoleResponse>
    {
        [Optional] public SpaceId? SpaceId { get; set; }

        [Required] public ScopedUserRoleId Id { get; set; }
    }
}

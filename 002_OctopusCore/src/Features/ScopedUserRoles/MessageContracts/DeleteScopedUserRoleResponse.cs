/*
 * Empty response confirming a delete; it has no fields.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ScopedUserRoles.MessageContracts
{
    [MessageContract]
    public class DeleteScopedUserRoleResponse
    {
    }
}

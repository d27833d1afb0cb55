/*
 * Empty reply to the delete-role command; success returns no data.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.UserRoles.MessageContracts;

[MessageContract]
public class DeleteUserRoleResponse
{
}

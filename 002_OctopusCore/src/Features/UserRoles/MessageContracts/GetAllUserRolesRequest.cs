/*
 * System-scoped request for all user roles, carrying no filters or paging.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.UserRoles.MessageContracts;

[MessageContract]
public class GetAllUserRolesRequest : IRequest<GetAllUserRolesRequest, GetAllUserRolesResponse>, ISystemScoped
{
}

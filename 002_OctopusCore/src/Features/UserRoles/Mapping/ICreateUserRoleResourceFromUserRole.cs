/*
 * Declares mapping a user role model onto its user role resource.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.UserRoles.Mapping
{
    public interface ICreateUserRoleResourceFromUserRole
    {
        UserRoleResource Create(UserRole userRole);
    }
}

/*
 * Initializes a scope restriction with four permissions, given in the order view, update, create,
 * delete.
 */
using Octopus.Core.Resources;

namespace CalvaDor.Web.Infrastructure.Security.DocumentRestrictions
{
    public interface IScopeRestriction
    {
        void Initialise(Permission viewPermission, Permission updatePermission, Permission createPermission, Permission deletePermission);
    }
}

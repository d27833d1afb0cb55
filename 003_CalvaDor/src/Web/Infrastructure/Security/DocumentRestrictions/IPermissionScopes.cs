/*
 * Maps one permission to the array of scope relationships returned for it.
 */
using Octopus.Core.Resources;

namespace CalvaDor.Web.Infrastructure.Security.DocumentRestrictions
{
    public interface IPermissionScopes
    {
        PermissionScopeRelationship[] GetScopeRelationshipsFor(Permission permission);
    }
}

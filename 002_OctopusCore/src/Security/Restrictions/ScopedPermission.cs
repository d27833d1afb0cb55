/*
 * Pairs a permission with the scope relationships that can restrict it; PermissionScopes groups
 * these pairs by permission. The array is stored as given, without copying.
 */
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions
{
    public class ScopedPermission
    {
        public ScopedPermission(Permission permission, PermissionScopeRelationship[] scopeRelationships)
        {
            Permission = permission;
            ScopeRelationships = scopeRelationships;
        }

        public Permission Permission { get; }
        public PermissionScopeRelationship[] ScopeRelationships { get; }
    }
}

/*
 * Entry point of the fluent permission query: it holds the permission scopes and permission set,
 * and each call passes them on with a permission. Using leads to scope selection, while
 * UsingUnscopablePermission leads to UnscopablePermissionsQueryBuilder instead.
 */
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Model.Users
{
    public class PermissionsQueryBuilder
    {
        readonly IPermissionScopes permissionScopes;
        readonly ISpacePartitionPermissionSet permissionSet;

        public PermissionsQueryBuilder(IPermissionScopes permissionScopes, ISpacePartitionPermissionSet permissionSet)
        {
            this.permissionScopes = permissionScopes;
            this.permissionSet = permissionSet;
        }

        public PermissionQueryBuilderWithPermission Using(Permission permission)
        {
            return new PermissionQueryBuilderWithPermission(permissionScopes, permissionSet, permission);
        }

        public UnscopablePermissionsQueryBuilder UsingUnscopablePermission(Permission permission)
        {
            return new UnscopablePermissionsQueryBuilder(permissionScopes, permissionSet, permission);
        }
    }
}

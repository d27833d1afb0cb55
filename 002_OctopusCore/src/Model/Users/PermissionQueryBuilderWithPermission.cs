/*
 * Second step of a permission query: holds the chosen permission with the scopes and permission
 * set, and turns each scope choice from the base class into a PermissionsQueryBuilderWithScope.
 */
using System;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Model.Users
{
    public class PermissionQueryBuilderWithPermission : PermissionsScopeQueryBuilder
    {
        readonly IPermissionScopes permissionScopes;
        readonly ISpacePartitionPermissionSet permissionSet;
        readonly Permission permission;

        public PermissionQueryBuilderWithPermission(IPermissionScopes permissionScopes, ISpacePartitionPermissionSet permissionSet, Permission permission)
        {
            this.permissionScopes = permissionScopes;
            this.permissionSet = permissionSet;
            this.permission = permission;
        }

        public PermissionsQueryBuilderWithScope ForAnyScope()
        {
            // Unlike the base-class choices, this one passes the scopes and the permission into
            // the definition.
            return WithScope(scope => scope.ForAnyScope(permissionScopes, permission));
        }

        protected override PermissionsQueryBuilderWithScope WithScope(
            Func<PermissionsQueryScopesDefinition, PermissionsQueryScopesDefinition> getNewScopeDefinition)
        {
            // Every call starts from an undefined definition, so scope calls on this builder do
            // not stack; each returns a separate builder with one scope.
            return new PermissionsQueryBuilderWithScope(
                permissionScopes,
                permissionSet,
                permission,
                getNewScopeDefinition(PermissionsQueryScopesDefinition.Undefined())
            );
        }
    }
}

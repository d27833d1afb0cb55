/*
 * Checks whether a permission set grants one permission within a chosen set of project-group,
 * project, environment and tenant scopes. The builder holds the scope services, the permission
 * set, the permission and an immutable PermissionsQueryScopesDefinition. Each scope change through
 * WithScope yields a new builder, so earlier builders keep their own scopes. The check turns the
 * definition into an AuthorizationRequest and evaluates it against the permission set.
 */
using System;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Authentication.HostServices;

namespace Octopus.Core.Model.Users
{
    public class PermissionsQueryBuilderWithScope : PermissionsScopeQueryBuilder
    {
        readonly IPermissionScopes permissionScopes;
        readonly ISpacePartitionPermissionSet permissionSet;
        readonly Permission permission;
        readonly PermissionsQueryScopesDefinition scopesDefinition;

        public PermissionsQueryBuilderWithScope(
            IPermissionScopes permissionScopes,
            ISpacePartitionPermissionSet permissionSet,
            Permission permission,
            PermissionsQueryScopesDefinition scopesDefinition)
        {
            this.permissionScopes = permissionScopes;
            this.permissionSet = permissionSet;
            this.permission = permission;
            this.scopesDefinition = scopesDefinition;
        }
        
        /// <summary>
        /// Builds a fresh builder instead of changing this one, so a builder already handed out
        /// keeps its scopes; the function gets the current definition and its result replaces it,
        /// with the other three fields carried over.
        /// </summary>
        protected override PermissionsQueryBuilderWithScope WithScope(Func<PermissionsQueryScopesDefinition, PermissionsQueryScopesDefinition> getNewScopeDefinition)
        {
            return new PermissionsQueryBuilderWithScope(permissionScopes, permissionSet, permission, getNewScopeDefinition(scopesDefinition));
        }

        public AuthorizationResult GetAuthorizationResult()
        {
            return CheckAuthorized();
        }

        /// <summary>
        /// Keeps only the IsAuthorized flag of the full result; any other detail on
        /// AuthorizationResult is dropped.
        /// </summary>
        public bool CheckIfIsAuthorized()
        {
            return GetAuthorizationResult().IsAuthorized;
        }

        /// <summary>
        /// Nothing is cached, so each call rebuilds the request from the current definition and
        /// evaluates it against the permission set again.
        /// </summary>
        AuthorizationResult CheckAuthorized()
        {
            return scopesDefinition
                .CreateAuthorizationRequest(permissionScopes, permission)
                .IsAuthorized(permissionSet);
        }
    }
}

/*
 * Checks a permission without any project-group, project, environment or tenant scope. The builder
 * holds the scope services, the permission set and the permission, and sends an
 * AuthorizationRequest in which all four scopes are marked unrelated to the permission.
 */
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.TinyTypes;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Authentication.HostServices;

namespace Octopus.Core.Model.Users
{
    public class UnscopablePermissionsQueryBuilder
    {
        readonly IPermissionScopes permissionScopes;
        readonly ISpacePartitionPermissionSet permissionSet;
        readonly Permission permission;

        public UnscopablePermissionsQueryBuilder(
            IPermissionScopes permissionScopes,
            ISpacePartitionPermissionSet permissionSet,
            Permission permission)
        {
            this.permissionScopes = permissionScopes;
            this.permissionSet = permissionSet;
            this.permission = permission;
        }
        
        /// <summary>
        /// Builds a new request on every call, in the same argument order as
        /// PermissionsQueryScopesDefinition.CreateAuthorizationRequest, with every scope unrelated,
        /// and evaluates it against the permission set.
        /// </summary>
        public AuthorizationResult GetAuthorizationResult()
        {
            return new AuthorizationRequest(
                    permissionScopes,
                    permission,
                    AuthorizationRequestForSpecificScope<Project>.UnrelatedToThisPermission(),
                    AuthorizationRequestForSpecificScope<ProjectGroup>.UnrelatedToThisPermission(),
                    AuthorizationRequestForSpecificScope<StaticDeploymentEnvironment>.UnrelatedToThisPermission(),
                    AuthorizationRequestForSpecificScope<Tenant>.UnrelatedToThisPermission())
                .IsAuthorized(permissionSet);
        }
        
        /// <summary>
        /// Keeps only the IsAuthorized flag of the full authorization result.
        /// </summary>
        public bool CheckIfIsAuthorized()
        {
            return GetAuthorizationResult().IsAuthorized;
        }
    }
}

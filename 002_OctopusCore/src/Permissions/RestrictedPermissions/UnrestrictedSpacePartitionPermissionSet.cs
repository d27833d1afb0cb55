/*
 * Permission set for a space that grants everything. Every role check and permission check
 * succeeds, and each permission's restriction lookup yields a single grant that is unrestricted
 * for every scope type the permission actually uses. Scope types come from the injected
 * IPermissionScopes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Permissions.RestrictedPermissions
{
    /// <summary>
    /// Holds type specific restricted items for a given space
    /// </summary>
    public sealed class UnrestrictedSpacePartitionPermissionSet : ISpacePartitionPermissionSet
    {
        readonly IPermissionScopes scopes;
        public UnrestrictedSpacePartitionPermissionSet(IPermissionScopes scopes)
        {
            this.scopes = scopes;
        }

        public void ContributeToAuthorizationHash(StreamWriter writer)
        {
            // A fixed marker is written instead of listing grants, so all unrestricted space sets
            // hash alike.
            writer.Write("UnrestrictedPermissionsSet");
        }

        public bool HasAnyPermissions()
        {
            return true;
        }

        public IEnumerable<RestrictedGrant> GetRestrictionsFor(Permission permission)
        {
            // Always a sequence of exactly one grant.
            return CreateUnrestrictedGrant(permission).ToEnumerable();
        }

        RestrictedGrant CreateUnrestrictedGrant(Permission permission)
        {
            // For example, if a permission's scope types are Projects and Environments, the grant
            // gets unrestricted project and environment slots and null for project groups and
            // tenants.
            var scopeTypes = scopes.GetScopeTypesFor(permission).ToList();

            return new RestrictedGrant(
                Add<Project>(PermissionScopeType.Projects, scopeTypes),
                Add<ProjectGroup>(PermissionScopeType.ProjectGroups, scopeTypes),
                Add<StaticDeploymentEnvironment>(PermissionScopeType.Environments, scopeTypes),
                Add<Tenant>(PermissionScopeType.Tenants, scopeTypes)
            );
        }

        public bool IsInRole(string roleId)
        {
            return true;
        }

        static IGrantForSpecificScope<T> Add<T>(PermissionScopeType scopeType, List<PermissionScopeType> scopeTypes)
        {
            // Null marks a scope type the permission does not use.
            if (!scopeTypes.Contains(scopeType)) return null;
            return new UnrestrictedGrantForSpecificScope<T>();
        }
    }
}

/*
 * Translates the scope relationships of a permission into the distinct scope types that an
 * authorization request must supply; AuthorizationRequest validation compares these against the
 * scopes actually provided.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Permissions
{
    public static class PermissionScopesExtensionMethods
    {
        public static IEnumerable<PermissionScopeType> GetScopeTypesFor(this IPermissionScopes permissionScopes, Permission permission)
        {
            // Distinct collapses overlaps: a permission with both Projects and ProjectsViaTenants
            // yields Projects once.
            return permissionScopes.GetScopeRelationshipsFor(permission)
                .Select(GetScopeTypeForRelationship)
                .Distinct();
        }

        private static PermissionScopeType GetScopeTypeForRelationship(PermissionScopeRelationship relationship)
        {
            switch (relationship)
            {
                case PermissionScopeRelationship.Projects:
                    return PermissionScopeType.Projects;
                case PermissionScopeRelationship.ProjectGroups:
                    return PermissionScopeType.ProjectGroups;
                case PermissionScopeRelationship.Tenants:
                    return PermissionScopeType.Tenants;
                case PermissionScopeRelationship.Environments:
                    return PermissionScopeType.Environments;
                // A relationship to projects through tenants still requires a project scope, so
                // both project relationships map to Projects.
                case PermissionScopeRelationship.ProjectsViaTenants:
                    return PermissionScopeType.Projects;
                default:
                    throw new ArgumentOutOfRangeException(nameof(relationship), relationship, null);
            }
        }
    }
}

/*
 * Builds a map from each permission to the scope relationships declared for it by all space
 * document restriction definitions. The map is built once, at construction. Each definition is
 * configured, its scoped permissions are collected, entries with no relationships are dropped, and
 * the rest are grouped by permission. Every definition that mentions a permission must declare the
 * same set of relationships, or construction throws. Lookup returns an empty array for system-only
 * permissions and for permissions absent from the map.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions
{
    public class PermissionScopes : IPermissionScopes
    {
        private readonly Dictionary<Permission, PermissionScopeRelationship[]> spaceAndMixedScopePermissions;

        public PermissionScopes(IEnumerable<IDocumentRestrictionDefinition<ISpaceRegistration>> spaceDocumentRestrictions)
        {
            spaceAndMixedScopePermissions = CalculateScopesForPermissions(spaceDocumentRestrictions);
        }

        public PermissionScopeRelationship[] GetScopeRelationshipsFor(Permission permission)
        {
            // System-only permissions return empty before the map is consulted, whatever the
            // definitions declared.
            if (permission.AppliesAtSystemLevelOnly())
                return new PermissionScopeRelationship[] { };

            if (spaceAndMixedScopePermissions.TryGetValue(permission, out var matchingPermission))
                return matchingPermission;

            return new PermissionScopeRelationship[] { };
        }

        private static Dictionary<Permission, PermissionScopeRelationship[]> CalculateScopesForPermissions(
            IEnumerable<IDocumentRestrictionDefinition<ISpaceRegistration>> spaceDocumentRestrictions)
        {
            // ConfigureRestriction runs on every definition here, so a definition that fails to
            // configure makes construction fail.
            var permissionsWithScopes = spaceDocumentRestrictions
                                        .SelectMany(GetPermissionsWithScopeRelationships)
                                        .Where(p => p.ScopeRelationships.Any())
                                        .GroupBy(p => p.Permission)
                                        .ToList();

            // Must run before the dictionary is built, because only the first entry of each group
            // is kept.
            AssertThatPermissionsHaveConsistentScopeRelationships(permissionsWithScopes);

            // The groups agree, so the first entry stands for all of them. Sorting by string form
            // makes the array order independent of the order of the definitions.
            return permissionsWithScopes
                   .ToDictionary(p => p.Key, 
                                 p => p.First()
                                       .ScopeRelationships
                                       .OrderBy(s => s.ToString())
                                       .ToArray());

            void AssertThatPermissionsHaveConsistentScopeRelationships(List<IGrouping<Permission, ScopedPermission>> permissionsWithScopes)
            {
                permissionsWithScopes.ForEach(group =>
                {
                    var allScopesForPermission = group
                        .Select(p => p.ScopeRelationships)
                        .ToList();

                    // SetEquals ignores order and duplicates: [Projects, Environments] matches
                    // [Environments, Projects], while [Projects] against [Projects, Tenants]
                    // throws.
                    var first = allScopesForPermission.First().ToHashSet();

                    if (allScopesForPermission
                        .Skip(1)
                        .Any(r => !first.SetEquals(r)))
                    {
                        throw new(
                            $"Scope for {group.Key} has already been defined in multiple places with different scopes. This is not permitted. " +
                            "The recommendation is to consider creating a new permission.");
                    }
                });
            }
        }

        private static IEnumerable<ScopedPermission> GetPermissionsWithScopeRelationships(IDocumentRestrictionDefinition<ISpaceRegistration> spaceDocumentRestrictions)
            => spaceDocumentRestrictions.ConfigureRestriction().GetApplicableScopedPermissions();
    }
}

/*
 * Builds a lookup from permission to scope relationships out of all relationship providers, once,
 * at construction. Entries for Permission.None, for ProjectCreate, or with an empty scope list are
 * dropped. Every remaining permission must be given the same scopes by every provider, or
 * construction throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Infrastructure.Security.DocumentRestrictions
{
    public class PermissionScopes : IPermissionScopes
    {
        /// <summary>
        /// Holds, for each permission, the first array seen in its group; CheckConsistency
        /// guarantees that the others match it.
        /// </summary>
        private readonly IDictionary<Permission, PermissionScopeRelationship[]> scopesByPermission;

        public PermissionScopes(IEnumerable<PermissionScopeRelationshipsProvider> permissionsWrapperThings)
        {
            scopesByPermission = CalculateScopesForPermissions(permissionsWrapperThings);
        }

        public PermissionScopeRelationship[] GetScopeRelationshipsFor(Permission permission)
        {
            // ProjectCreate and unknown permissions both give an empty array rather than null.
            if (permission == Permission.ProjectCreate || !scopesByPermission.TryGetValue(permission, out var scopes))
            {
                return new PermissionScopeRelationship[0];
            }
            return scopes;
        }

        private static IDictionary<Permission, PermissionScopeRelationship[]> CalculateScopesForPermissions(IEnumerable<PermissionScopeRelationshipsProvider> permissionScopesProviders)
        {
            var permissionsWithScopes = permissionScopesProviders
                .SelectMany(p => p.GetPermissionsWithScopeRelationships())
                .Where(p => p.Item1 != Permission.None)
                .Where(p => p.Item1 != Permission.ProjectCreate) // We need an explicit case in the access control controller for wild card scope checks for project create.
                .Where(p => p.Item2.Length != 0)
                .GroupBy(p => p.Item1)
                .ToList();

            CheckConsistency(permissionsWithScopes);

            return permissionsWithScopes.ToDictionary(p => p.Key, p => p.First().Item2);
        }

        static internal void  CheckConsistency(List<IGrouping<Permission, (Permission, PermissionScopeRelationship[])>> permissionsWithScopes)
        {
            permissionsWithScopes
                .ForEach(group =>
                {
                    var allScopes = group.Select(p => p.Item2).ToList();
                    var first = allScopes.First();
                    // SequenceEqual compares element by element, so the same relationships in a
                    // different order count as a conflict. Example: Projects, Environments from
                    // one provider and Environments, Projects from another throw.
                    if (allScopes.Skip(1).Any(r => !r.SequenceEqual(first)))
                        throw new Exception($"Scope for {group.Key} has already been defined in multiple places with different scopes. This is not permitted" +
                            "The recommendation is to probably create a new permission.");
                });
        }
    }
}

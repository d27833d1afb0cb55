/*
 * Authorizes one permission against the scope values of a document. Single and multi values are
 * merged and grouped by scope type, then each permutation built from the grouped values is checked
 * against the principal. In "any" mode the first authorized permutation wins; in "all" mode the
 * first unauthorized one loses. A document with no scope values is checked against a wildcard for
 * every scope the permission relates to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Authentication.HostServices;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Infrastructure.Security.DocumentRestrictions
{
    public class RestrictionValidation
    {
        /// <summary>
        /// Supplies the scope relationships used to build wildcards for unscoped documents.
        /// </summary>
        private readonly IPermissionScopes permissionScopes;

        public RestrictionValidation(IPermissionScopes permissionScopes)
        {
            this.permissionScopes = permissionScopes;
        }

        /// <summary>
        /// Validates if the current user has permission to view an object access any scope
        /// </summary>
        public AuthorizationResult ValidateModelForAny(ISinglePartitionPrincipal principal, Permission requiredPermission, ScopedValue<string>[] singleValues, ScopedValue<IEnumerable<string>>[] multiValues)
        {
            return CheckPermissionWithAny(principal, requiredPermission, singleValues, multiValues);
        }

        /// <summary>
        /// Validates if the user has permission to view an object for every scope
        /// </summary>
        public AuthorizationResult ValidateModelForAll(ISinglePartitionPrincipal principal, Permission requiredPermission, ScopedValue<string>[] singleValues, ScopedValue<IEnumerable<string>>[] multiValues)
        {
            // The arguments are passed multi values first, which matches the parameter order of
            // CheckPermission.
            return CheckPermission(false, principal, requiredPermission, multiValues, singleValues);
        }

        /// <summary>
        /// Permissions can have any or all scopes to successfully pass a permission check
        /// If any permutation of scopes is successful, the permission check will pass.
        /// </summary>
        AuthorizationResult CheckPermissionWithAny(ISinglePartitionPrincipal principal, Permission requiredPermission, ScopedValue<string>[] unmodifiedSingleValues, ScopedValue<IEnumerable<string>>[] unmodifiedMultiValues)
        {
            return CheckPermission(true, principal, requiredPermission, unmodifiedMultiValues, unmodifiedSingleValues);
        }

        AuthorizationResult CheckPermission(bool anyPermutation, ISinglePartitionPrincipal principal, Permission requiredPermission, ScopedValue<IEnumerable<string>>[] multiValues, ScopedValue<string>[] singleValues)
        {
            // Null values are already removed here, so a document whose scope properties are all
            // null counts as unscoped.
            var valuesByScope = GroupValuesByScope(singleValues, multiValues);

            if (DocumentIsUnscoped(valuesByScope))
                return HasPermissionWithAnyScopes(principal, requiredPermission);

            // ToArray lets the emptiness test and the loop share one evaluation. If no
            // permutations result, only the unscoped permission is checked.
            var permutations = valuesByScope.Values.Permutations(values => values).ToArray();
            if (permutations.IsNullOrEmpty())
                return principal.HasPermission(requiredPermission);
            AuthorizationResult result = null;
            // The loop runs at least once here, so result is never null after it.
            foreach(var permutation in permutations)
            {
                result = principal.CheckAuthorizedFor(requiredPermission, permutation);
                if (anyPermutation)
                {
                    if (result.IsAuthorized)
                        return result;
                    continue;
                }
                if (!result.IsAuthorized)
                    return result;
            }

            // Reached only when no early return happened. In "all" mode this is the last,
            // authorized result; in "any" mode it is the last, unauthorized one.
            return result;
        }

        /// <summary>
        /// True when grouping produced no scope type with any value.
        /// </summary>
        bool DocumentIsUnscoped(Dictionary<PermissionScopeType, string[]> valuesByScope) => !valuesByScope.Any();

        AuthorizationResult HasPermissionWithAnyScopes(ISinglePartitionPrincipal principal, Permission requiredPermission)
        {
            // Distinct is needed because Projects and ProjectsViaTenants both map to "projects-*".
            // Relationships Projects, ProjectsViaTenants and Environments give
            // ["projects-*","environments-*"].
            var anyValues = permissionScopes.GetScopeRelationshipsFor(requiredPermission).Select(ScopeToWildcard).Distinct().ToArray();
            return principal.CheckAuthorizedFor(requiredPermission, anyValues);
        }

        static string ScopeToWildcard(PermissionScopeRelationship scope)
        {
            switch (scope)
            {
                case PermissionScopeRelationship.Projects:
                    return "projects-*";
                case PermissionScopeRelationship.ProjectGroups:
                    return "projectgroups-*";
                case PermissionScopeRelationship.Tenants:
                    return "tenants-*";
                case PermissionScopeRelationship.Environments:
                    return "environments-*";
                case PermissionScopeRelationship.ProjectsViaTenants:
                    return "projects-*";
                default:
                    // A relationship with no wildcard mapping throws instead of being skipped.
                    throw new ArgumentOutOfRangeException(nameof(scope), scope, null);
            }
        }

        Dictionary<PermissionScopeType, string[]> GroupValuesByScope(ScopedValue<string>[] singleValues, ScopedValue<IEnumerable<string>>[] multiValues)
        {
            // Each multi value is split into one ScopedValue per element before joining the single
            // values. Union alone does not merge equal values, because ScopedValue has no equality
            // override. Values are therefore de-duplicated by SingleScopeValueComparer after nulls
            // are removed, which the comparer needs.
            var inputs = (multiValues ?? new ScopedValue<IEnumerable<string>>[0])
                .SelectMany(mv => mv.Value.Select(v => new ScopedValue<string>(mv.Scope, v)))
                .Union(singleValues ?? new ScopedValue<string>[0])
                .Where(v => v.Value != null)
                .Distinct(new SingleScopeValueComparer());

            // Only scope types with at least one value become keys. Inputs (Projects,"p1"),
            // (Projects,"p2"), (Environments,"e1") give {Projects:["p1","p2"],
            // Environments:["e1"]}.
            var valuesByScope = inputs
                .ToLookup(v => v.Scope, v => v.Value)
                .ToDictionary(g => g.Key, g => g.ToArray());
            return valuesByScope;
        }
    }
}

/*
 * Checks whether a principal holds every permission in a set for at least one combination of
 * project, environment and tenant. It walks all such combinations, returns Allow on the first that
 * passes, and otherwise returns a Veto naming a permission that failed.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace CalvaDor.Web.Infrastructure.Security.DocumentRestrictions
{
    public static class PermissionPermutationChecks
    {
        public static RestrictionResult IsAuthorizedForAnyPermutationsOfTheseScopes(ISinglePartitionPrincipal principal, HashSet<Permission> permissions, IEnumerable<string> projectIds, IEnumerable<string> environmentIds,
            IEnumerable<string> tenantIds, string vetoMsg = null)
        {
            // First requires a non-empty set; an empty set throws. This value is only kept if the
            // loop never runs.
            var veto = permissions.First();
            // Blank ids are dropped, and an empty list becomes a single wildcard. So projects [],
            // environments ["environments-1","environments-2"] and tenants [] give two
            // combinations to check.
            foreach (var prj in projectIds.Where(x => !string.IsNullOrWhiteSpace(x)).DefaultIfEmpty("projects-*"))
                foreach (var env in environmentIds.Where(x => !string.IsNullOrWhiteSpace(x)).DefaultIfEmpty("environments-*"))
                    foreach (var tenant in tenantIds.Where(x => !string.IsNullOrWhiteSpace(x)).DefaultIfEmpty("tenants-*"))
                        if (permissions.Distinct().All(p => principal.IsAuthorizedFor(p, prj, env, tenant)))
                            return RestrictionResult.Allow();
                        else
                            veto = permissions.First(p => !principal.IsAuthorizedFor(p, prj, env, tenant));

            return RestrictionResult.Veto(veto, vetoMsg);
        }
    }
}

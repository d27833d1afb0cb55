/*
 * Decides whether a principal holds a permission for a machine. Administrators pass at once.
 * Otherwise each environment and tenant combination of the machine is tried as a scope pair, with
 * a wildcard for whichever side has no ids. The first granted pair wins.
 */
using System.Linq;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace CalvaDor.Permissions
{
    public static class DocumentPermissionsCheck
    {
        public static bool IsAuthorizedFor(this IOctopusPrincipalInternal principal, Permission permission, Machine machine)
        {
            if (principal.IsOctopusAdministrator())
            {
                return true;
            }

            // Null collections count as empty, so the four cases below cover every machine.
            var environmentIds = machine.EnvironmentIds ?? new Nevermore.ReferenceCollection();
            var tenants = machine.TenantIds ?? new Nevermore.ReferenceCollection();
            if (!environmentIds.Any() && !tenants.Any())
            {
                return principal.IsAuthorizedFor(permission, new[] { "environments-*", "tenants-*" });
            }

            if (environmentIds.Any() && !tenants.Any())
            {
                return environmentIds.Any(e => principal.IsAuthorizedFor(permission, new [] { e, "tenants-*" }));
            }

            if (!environmentIds.Any() && tenants.Any())
            {
                return tenants.Any(t => principal.IsAuthorizedFor(permission, new [] { t, "environments-*" }));
            }

            // A machine in 2 environments and 3 tenants needs up to 6 checks, stopping at the
            // first grant.
            return environmentIds.Any(e => tenants.Any(t => principal.IsAuthorizedFor(permission, new [] { t, e })));
        } 
    }
}

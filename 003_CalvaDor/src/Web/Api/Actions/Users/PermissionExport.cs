/*
 * Flattens one permission grant and its scope restrictions into plain strings, so the grant can be
 * exported as a flat record keyed by space. The permission enum becomes its name, and each
 * restriction list becomes a single pipe-separated field.
 */
using System.Collections.Generic;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Security;

namespace CalvaDor.Web.Api.Actions.Users
{
    public class PermissionExport
    {
        public string Permission { get; }
        public string RestrictedToEnvironmentNames { get; }
        public string RestrictedToProjectNames { get; }
        public string RestrictedToTenantNames { get; }
        public string RestrictedToProjectGroupNames { get; }

        public string SpaceId { get; }
        
        public PermissionExport(string spaceId, Permission permission,
            IEnumerable<string> restrictedToEnvironmentNames,
            IEnumerable<string> restrictedToProjectNames,
            IEnumerable<string> restrictedToTenantNames,
            IEnumerable<string> restrictedToProjectGroupNames)
        {
            SpaceId = spaceId;
            Permission = permission.ToString();
            // Joins names with "|", so ["Prod", "Test"] becomes "Prod|Test" and an empty list
            // becomes an empty string. Each restriction sequence must be non-null, because
            // string.Join throws on a null sequence.
            RestrictedToEnvironmentNames = string.Join("|", restrictedToEnvironmentNames);
            RestrictedToProjectNames = string.Join("|", restrictedToProjectNames);
            RestrictedToTenantNames = string.Join("|", restrictedToTenantNames);
            RestrictedToProjectGroupNames = string.Join("|", restrictedToProjectGroupNames);
        }
    }
}

/*
 * Holds a user's system-level permissions and role ids in hash sets, answering permission and role
 * membership checks and writing the granted permissions into an authorization hash stream.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Permissions
{
    public sealed class SystemPartitionPermissionSet : ISystemPartitionPermissionSet
    {
        readonly ISet<Permission> grantedSystemPermissions;
        readonly HashSet<string> roleIdsLookup;

        public SystemPartitionPermissionSet(IEnumerable<Permission> grantedSystemPermissions, IEnumerable<UserRole> userRoles)
        {
            // Copying into sets collapses duplicate permissions and gives constant-time lookups
            // for HasPermission.
            this.grantedSystemPermissions = grantedSystemPermissions.ToHashSet();
            // Role ids use the default string comparer, so IsInRole matches case-sensitively.
            roleIdsLookup = userRoles.Select(r => r.Id).ToHashSet();
        }

        public bool HasPermission(Permission systemPermission)
        {
            return grantedSystemPermissions.Contains(systemPermission);
        }

        public void ContributeToAuthorizationHash(StreamWriter writer)
        {
            foreach (var permission in grantedSystemPermissions)
            {
                writer.Write(permission);
            }
        }

        public bool IsInRole(string roleId)
        {
            return roleIdsLookup.Contains(roleId);
        }
    }
}

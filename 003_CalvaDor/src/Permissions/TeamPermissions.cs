/*
 * Holds one team's grants grouped by permission and answers lookups for a single permission from a
 * lookup built by the caller.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Authentication.HostServices;

namespace CalvaDor.Permissions
{
    public class TeamPermissions : ITeamPermission
    {
        readonly ILookup<Permission, RestrictedGrant> permissions;

        public TeamPermissions(Team team, ILookup<Permission, RestrictedGrant> permissions)
        {
            Team = team;
            this.permissions = permissions;
        }

        public Team Team { get; }

        public IEnumerable<RestrictedGrant> GrantForPermission(Permission permission)
        {
            // A permission with no grants yields an empty sequence rather than relying on the
            // lookup's indexer for a missing key.
            if (!permissions.Contains(permission)) return Enumerable.Empty<RestrictedGrant>();

            return permissions[permission];
        }
    }
}

/*
 * Maps scoped user roles with team, user role and space columns, and sets no uniqueness rule.
 */
using Nevermore.Mapping;

namespace Octopus.Core.Model.Users
{
    public class ScopedUserRoleMap : DocumentMap<ScopedUserRole>
    {
        public ScopedUserRoleMap()
        {
            Column(m => m.TeamId);
            Column(m => m.UserRoleId);
            Column(m => m.SpaceId);
        }
    }
}

/*
 * Maps user roles by name. The name must be unique across all roles, not per space.
 */
using Nevermore.Mapping;

namespace Octopus.Core.Model.Users
{
    public class UserRoleMap : DocumentMap<UserRole>
    {
        public UserRoleMap()
        {
            Column(m => m.Name);
            Unique("UserRoleNameUnique", "Name", "A user role with this name already exists. Please choose a different name.");
        }
    }
}

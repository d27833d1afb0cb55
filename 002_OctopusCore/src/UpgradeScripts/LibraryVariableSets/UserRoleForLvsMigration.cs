using System.Collections.Generic;
using Octopus.Data.Model;

namespace Octopus.Core.UpgradeScripts.LibraryVariableSets
{
    /// <summary>
    /// User role row used by the migration: the id and name columns, and the JSON payload with the
    /// description and the space and system permissions the role grants.
    /// </summary>
    public class UserRoleForLvsMigration : INamed
    {
        public UserRoleForLvsMigration(string id, string name, UserRoleForLvsMigrationJson json)
        {
            Id = id;
            Name = name;
            JSON = json;
        }

        /// <summary>
        /// Set again by InsertUserRoles when a new key is allocated for the row.
        /// </summary>
        public string Id { get; set; }
        public string Name { get; set; }

        public List<PermissionForLvsMigration> GrantedSpacePermissions
        {
            get => JSON.GrantedSpacePermissions;
            set => JSON.GrantedSpacePermissions = value;
        }

        public List<PermissionForLvsMigration> GrantedSystemPermissions
        {
            get => JSON.GrantedSystemPermissions;
            set => JSON.GrantedSystemPermissions = value;
        }

        public UserRoleForLvsMigrationJson JSON { get; set; }

        /// <summary>
        /// Shape of the JSON document for the role. Both permission lists start empty, so readers
        /// never see null.
        /// </summary>
        public class UserRoleForLvsMigrationJson
        {
            public string? Description { get; set; }
            public List<PermissionForLvsMigration> GrantedSpacePermissions { get; set; } = new();
            public List<PermissionForLvsMigration> GrantedSystemPermissions { get; set; } = new();
            public bool CanBeDeleted { get; set; }
        }
    }
}

/*
 * Describes a built-in user role: a name, an optional description and a permission set that
 * includes all permissions of an optional base role.
 */
using System;
using System.Collections.Generic;
using Octopus.Platform.Security.Permissions;
using Octopus.Platform.Util;

namespace CalvaDor.Storage.Initialization.BuiltIn
{
    class BuiltInRole
    {
        /// <summary>
        /// This equals the Id produced for the name "System Administrator".
        /// </summary>
        public const string SystemAdministratorId = "userroles-systemadministrator";
        readonly string name;
        readonly HashSet<Permission> grantedPermissions;

        public BuiltInRole(string name, BuiltInRole baseRole, params Permission[] grantedPermissions)
        {
            this.name = name;
            // The HashSet drops duplicates between the given permissions and the base role's.
            this.grantedPermissions = new HashSet<Permission>(grantedPermissions);
            if (baseRole != null)
                this.grantedPermissions.AddRange(baseRole.GrantedPermissions);
        }

        public string Id
        {
            // Lower-cases the name and removes spaces, for example "Project Lead" becomes
            // "userroles-projectlead".
            get { return "userroles-" + Name.ToLowerInvariant().Replace(" ", ""); }
        }

        public string Name
        {
            get { return name; }
        }

        public string Description { get; set; }

        public IEnumerable<Permission> GrantedPermissions
        {
            get { return grantedPermissions; }
        }
    }
}

/*
 * Describes a built-in user role as a name plus two permission sets, one for space scope and one
 * for system scope, each seeded from an optional base role so roles can extend one another. System
 * permissions are added afterwards through a chaining method.
 */
using System.Collections.Generic;
using Octopus.Core.Resources;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Initialization.BuiltIn
{
    public class BuiltInRole
    {
        public const string SystemAdministratorId = "userroles-systemadministrator";
        public const string SystemManagerId = "userroles-systemmanager";
        public const string SpaceManagerId = "userroles-spacemanager";
        readonly HashSet<Permission> grantedSpacePermissions;

        readonly HashSet<Permission> grantedSystemPermissions;
        /// <summary>
        /// The given permissions count as space permissions only. Both sets are unioned with the
        /// base role's sets as they stand now, so permissions the base gains later are not picked
        /// up.
        /// </summary>
        public BuiltInRole(string name, BuiltInRole? baseRole, params Permission[] grantedPermissions)
        {
            Name = name;
            grantedSpacePermissions = new HashSet<Permission>(grantedPermissions);
            if (baseRole != null)
                grantedSpacePermissions.AddRange(baseRole.GrantedSpacePermissions);
            grantedSystemPermissions = new HashSet<Permission>();
            if (baseRole != null)
                grantedSystemPermissions.AddRange(baseRole.grantedSystemPermissions);
        }

        /// <summary>
        /// For example, "Space Manager" is lowercased and has its spaces removed, giving
        /// "userroles-spacemanager", which equals SpaceManagerId.
        /// </summary>
        public string Id => "userroles-" + Name.ToLowerInvariant().Replace(" ", "");

        public string Name { get; }
        public string Description { get; set; }

        public IReadOnlyCollection<Permission> GrantedSpacePermissions => grantedSpacePermissions;

        public IReadOnlyCollection<Permission> GrantedSystemPermissions => grantedSystemPermissions;

        /// <summary>
        /// Returns the same instance so calls can be chained after construction.
        /// </summary>
        public BuiltInRole AddSystemPermissions(params Permission[] systemPermissions)
        {
            grantedSystemPermissions.AddRange(systemPermissions);
            return this;
        }
    }
}

using System.Collections.Generic;
using System.Linq;

namespace Octopus.Core.UpgradeScripts.LibraryVariableSets
{
    /// <summary>
    /// One user's access in one space as it stood before the migration, read through the scoped
    /// user roles of the teams the user belongs to.
    /// </summary>
    public class UserAccessEvaluator
    {
        readonly UsersUnmodifiedAccessForLvsMigration unmodifiedAccess;
        readonly SpaceForLvsMigration space;

        public UserAccessEvaluator(UserForLvsMigration user, UsersUnmodifiedAccessForLvsMigration unmodifiedAccess, SpaceForLvsMigration space)
        {
            User = user;
            this.unmodifiedAccess = unmodifiedAccess;
            this.space = space;
        }

        public UserForLvsMigration User { get; }

        public string NameAndId => $"{User.Username} ({User.Id})";

        public bool HasPermission(SpaceForLvsMigration inSpace, PermissionForLvsMigration permission)
            => unmodifiedAccess.SpacePermissions(inSpace.Id).Contains(permission) || unmodifiedAccess.SystemPermissions().Contains(permission);

        public ScopedUserRoleForLvsMigration[] GetScopedUserRolesContainingPermission(SpaceForLvsMigration inSpace, PermissionForLvsMigration permission)
            => unmodifiedAccess.ScopedUserRolesWithSpacePermission(inSpace.Id, permission);

        /// <summary>
        /// True when at least one scoped role in this space grants the permission without any
        /// environment scoping.
        /// </summary>
        public bool HasUnrestrictedPermission(PermissionForLvsMigration permission)
            => GetScopedUserRolesContainingPermission(space, permission)
                .Any(sur => ScopeEscalationEvaluator.IsUnrestricted(sur, false, PermissionScopeRelationshipForLvsMigration.Environments));

        /// <summary>
        /// True when at least one scoped role in this space grants the permission without any
        /// tenant scoping.
        /// </summary>
        public bool HasPermissionUnscopedOnTenant(PermissionForLvsMigration permission)
            => GetScopedUserRolesContainingPermission(space, permission)
                .Any(sur => ScopeEscalationEvaluator.IsUnrestricted(sur, false, PermissionScopeRelationshipForLvsMigration.Tenants));

        /// <summary>
        /// The environments named by every scoped role granting the permission in the space, together.
        /// </summary>
        public HashSet<string> FlattenedEnvironmentScopingForPermission(SpaceForLvsMigration inSpace, PermissionForLvsMigration permission)
            => GetScopedUserRolesContainingPermission(inSpace, permission).SelectMany(sur => sur.EnvironmentIds).ToHashSet();

        /// <summary>
        /// The teams whose scoped roles grant the permission in the space.
        /// </summary>
        public HashSet<string> FlattenedSourceTeamIdsForPermission(SpaceForLvsMigration inSpace, PermissionForLvsMigration permission)
            => GetScopedUserRolesContainingPermission(inSpace, permission).Where(sur => sur.TeamId != null).Select(sur => sur.TeamId!).ToHashSet();
    }
}

/*
 * Sorts permissions into system-level and space-level scopes using two fixed lists. One list holds
 * system-only permissions and the other holds mixed-scope ones. The scope checks below are built
 * from these two lists. The two lists share no member, so each permission falls into exactly one
 * of three outcomes: system only, space only or all levels.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Octopus.Core.Resources
{
    public static class PermissionExtensions
    {
        /// <summary>
        /// Any permission not listed here can apply at space level. The HashSet drops any
        /// duplicates before the list is made read-only.
        /// </summary>
        static readonly ReadOnlyCollection<Permission> SystemOnlyPermissions = new HashSet<Permission>
        {
            Permission.AdministerSystem,
            Permission.ConfigureServer,
            Permission.UserEdit,
            Permission.UserRoleEdit,
            Permission.UserRoleView,
            Permission.UserView,
            Permission.UserInvite,
            Permission.SpaceView,
            Permission.SpaceEdit,
            Permission.SpaceCreate,
            Permission.SpaceDelete,
        }
        .ToList().AsReadOnly();

        public static  IReadOnlyCollection<Permission> SystemOnly() => SystemOnlyPermissions;

        /// <summary>
        /// These permissions pass both the space-level and the system-level checks.
        /// </summary>
        static readonly ReadOnlyCollection<Permission> MixedScopePermissions = new HashSet<Permission>
        {
            Permission.TeamView,
            Permission.TeamEdit,
            Permission.TeamCreate,
            Permission.TeamDelete,

            Permission.EventView,
            Permission.TaskCancel,
            Permission.TaskCreate,
            Permission.TaskEdit,
            Permission.TaskView
        }
        .ToList().AsReadOnly();

        public static IReadOnlyCollection<Permission> MixedScope() => MixedScopePermissions;

        /// <summary>
        /// A permission in neither list is allowed here. For example, TaskView is in the mixed
        /// list, so it passes both this check and the system check.
        /// </summary>
        public static bool CanApplyAtSpaceLevel(this Permission permission)
            => !SystemOnlyPermissions.Contains(permission) || MixedScopePermissions.Contains(permission);

        public static bool CanApplyAtSystemLevel(this Permission permission)
            => SystemOnlyPermissions.Contains(permission) || MixedScopePermissions.Contains(permission);

        /// <summary>
        /// True only for a permission that is in neither list.
        /// </summary>
        public static bool AppliesAtSpaceLevelOnly(this Permission permission)
        {
            return CanApplyAtSpaceLevel(permission) && !CanApplyAtSystemLevel(permission);
        }

        /// <summary>
        /// True only for a permission in the system-only list, such as UserEdit.
        /// </summary>
        public static bool AppliesAtSystemLevelOnly(this Permission permission)
        {
            return !CanApplyAtSpaceLevel(permission) && CanApplyAtSystemLevel(permission);
        }

        /// <summary>
        /// True only for a permission in the mixed list.
        /// </summary>
        public static bool AppliesAtAllLevels(this Permission permission)
        {
            return CanApplyAtSystemLevel(permission) && CanApplyAtSpaceLevel(permission);
        }
    }
}

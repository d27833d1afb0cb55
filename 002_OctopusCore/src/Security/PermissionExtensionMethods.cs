using System.Collections.Generic;
using Octopus.Core.Resources;

namespace Octopus.Core.Security
{
    /// <summary>
    /// Scope rules. A permission in neither set applies at space level only. One in
    /// SystemOnlyPermissions applies at system level only. One in MixedScopePermissions applies at
    /// both. For example, TeamView gives AppliesAtAllLevels true and AdministerSystem gives
    /// AppliesAtSystemLevelOnly true.
    /// </summary>
    public static class PermissionExtensionMethods
    {
        /// <summary>
        /// Granted only at system level. Adding a permission here removes it from space level
        /// unless it is also in MixedScopePermissions.
        /// </summary>
        private static readonly IReadOnlySet<Permission> SystemOnlyPermissions = new HashSet<Permission>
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
            Permission.TelemetryView,
            Permission.EventRetentionDelete,
            Permission.EventRetentionView,
            Permission.DeploymentFreezeAdminister,
            Permission.PlatformHubView,
            Permission.PlatformHubEdit
        };

        /// <summary>
        /// Usable at both levels. None of these is in SystemOnlyPermissions, so each passes the
        /// first test of CanApplyAtSpaceLevel, and CanApplyAtSystemLevel accepts them through this
        /// set.
        /// </summary>
        private static readonly IReadOnlySet<Permission> MixedScopePermissions = new HashSet<Permission>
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
        };

        /// <summary>
        /// Returns the set itself typed as a read-only collection. No copy is made.
        /// </summary>
        public static IReadOnlyCollection<Permission> SystemOnly() => SystemOnlyPermissions;

        public static IReadOnlyCollection<Permission> MixedScope() => MixedScopePermissions;

        /// <summary>
        /// Checks if this permission can be used at the space level.
        /// True for space-level permissions and mixed-scope permissions.
        /// </summary>
        public static bool
            CanApplyAtSpaceLevel(this Permission permission) =>
            !SystemOnlyPermissions.Contains(permission) || MixedScopePermissions.Contains(permission);

        /// <summary>
        /// Checks if this permission can be used at the system level.
        /// True for system-level permissions and mixed-scope permissions.
        /// </summary>
        public static bool
            CanApplyAtSystemLevel(this Permission permission) =>
            SystemOnlyPermissions.Contains(permission) || MixedScopePermissions.Contains(permission);

        /// <summary>
        /// Checks if this permission can only be used at space level.
        /// </summary>
        public static bool
            AppliesAtSpaceLevelOnly(this Permission permission) =>
            CanApplyAtSpaceLevel(permission) && !CanApplyAtSystemLevel(permission);

        /// <summary>
        /// Checks if this permission can only be used at system level.
        /// </summary>
        public static bool
            AppliesAtSystemLevelOnly(this Permission permission) =>
            !CanApplyAtSpaceLevel(permission) && CanApplyAtSystemLevel(permission);

        /// <summary>
        /// Checks if this permission can be used at both system and space levels.
        /// True only for mixed-scope permissions.
        /// </summary>
        public static bool
            AppliesAtAllLevels(this Permission permission) =>
            CanApplyAtSystemLevel(permission) && CanApplyAtSpaceLevel(permission);
    }
}

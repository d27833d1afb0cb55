/*
 * Describes one permission found to grant more access than the acting user already had, tagged
 * with how it was found. The tag is one of three kinds: a system permission not held before, a
 * space permission not held in that space, or a permission already held whose scope has widened.
 */
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.AccessRestrictions
{
    public class PermissionEscalation
    {
        private readonly EscalationCategory escalationCategory;

        /// <summary>
        /// Private, so the three static factories are the only way to build one, and each instance
        /// carries exactly one category.
        /// </summary>
        PermissionEscalation(Permission permission, EscalationCategory category)
        {
            Permission = permission;
            escalationCategory = category;
        }

        public Permission Permission { get; }

        /// <summary>
        /// Exactly one of these three flags is true for any instance, because the category is
        /// always one of the three enum values.
        /// </summary>
        public bool IsScopeExpansion => escalationCategory == EscalationCategory.ScopeExpansion;
        public bool IsAdditionalSpacePermission => escalationCategory == EscalationCategory.AdditionalSpacePermission;
        public bool IsAdditionalSystemPermission => escalationCategory == EscalationCategory.AdditionalSystemPermission;

        public static PermissionEscalation ScopeExpansion(Permission permission) =>
            new PermissionEscalation(permission, EscalationCategory.ScopeExpansion);

        public static PermissionEscalation AdditionalSystemPermission(Permission permission) =>
            new PermissionEscalation(permission, EscalationCategory.AdditionalSystemPermission);

        public static PermissionEscalation AdditionalSpacePermission(Permission permission) =>
            new PermissionEscalation(permission, EscalationCategory.AdditionalSpacePermission);

        enum EscalationCategory
        {
            AdditionalSystemPermission,
            AdditionalSpacePermission,
            ScopeExpansion
        }
    }
}

/*
 * Widens a permission list so that each edit or delete permission also brings in its view
 * counterpart. The counterpart is found by swapping the end of the permission's name, and it is
 * added only when that name is a defined Permission member.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.UserRoles;

public static class PermissionListExtensionMethods
{
    public static List<Permission> WithRequiredViewPermissions(this IEnumerable<Permission> permissions)
    {
        var permissionsList = permissions.ToList();
        // The "EditUnscoped" suffix needs its own pass. Those names end with "Unscoped", so the
        // "Edit" pass never matches them, and they map to "ViewUnscoped" instead of "View".
        var additionalEditPermissions = permissionsList.FilterByNameEndingWithAndHasCorrespondingPermission("Edit", "View")
            .Union(permissionsList.FilterByNameEndingWithAndHasCorrespondingPermission("EditUnscoped", "ViewUnscoped"));
        var additionalDeletePermissions = permissionsList.FilterByNameEndingWithAndHasCorrespondingPermission("Delete", "View");

        // Union drops duplicates, so a view permission that was already granted appears once.
        // Derived permissions come before the caller's own, so the input order is not kept.
        return additionalEditPermissions
            .Union(additionalDeletePermissions)
            .Union(permissionsList)
            .ToList();
    }

    /// <summary>
    /// Each name ending in the suffix has that suffix removed and replaceWith appended. With suffix
    /// "Edit" and replaceWith "View", a name ending "Edit" becomes the same stem ending "View". The
    /// derived permission is returned instead of the original, and names with no defined
    /// counterpart are dropped.
    /// </summary>
    internal static IEnumerable<Permission> FilterByNameEndingWithAndHasCorrespondingPermission(this IEnumerable<Permission> permissionToCheck, string suffix, string replaceWith)
    {
        return
            permissionToCheck.Select(permission => new { permission, permissionName = permission.ToString() })
                .Where(a => a.permissionName.EndsWith(suffix))
                .Select(a => new
                {
                    a.permission,
                    viewPermissionName = a.permissionName[..^suffix.Length] + replaceWith
                })
                .Where(a => Enum.IsDefined(typeof(Permission), a.viewPermissionName))
                .Select(a => a.viewPermissionName.ToEnum<Permission>());
    }
}

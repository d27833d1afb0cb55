/*
 * Before a user role resource is mapped, expands both its space and its system permission lists.
 * Each Edit, EditUnscoped or Delete permission adds its matching View or ViewUnscoped permission,
 * found by name. One local function turns the permissions that end in a given suffix into their
 * view counterparts, keeping a counterpart only if that enum member exists. The other unions these
 * counterparts with the original list, and it runs once for each of the two lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class EditAndCreateForceViewPermissionRule : PersistenceRule<UserRole, UserRoleResource>
    {
        public override string Description => "Any edit permissions add the view permission.";

        protected override void BeforeMap(UserRole model, UserRoleResource resource, ISpecialRuleContext context)
        {
            // given a list of permissions, get the ones which end with the suffix, and that have a corresponding View permission equivalent
            IEnumerable<Permission> GetViewPermissionsMatchingSuffix(IEnumerable<Permission> permissionToCheck, string suffix, string replaceWith)
            {
                // Example: FooEdit with suffix Edit loses those four characters to give Foo, then
                // View is appended to give FooView. FooView is yielded only if Permission defines
                // it, so names with no view counterpart are dropped quietly.
                return permissionToCheck
                    .Select(permission => new {enumPermission = permission, permissionName = permission.ToString()})
                    .Where(a => a.permissionName.EndsWith(suffix))
                    .Select(a => new
                    {
                        a.enumPermission,
                        viewPermissionName = $"{a.permissionName.Substring(0, a.permissionName.Length - suffix.Length)}{replaceWith}"
                    })
                    .Where(a => Enum.IsDefined(typeof(Permission), a.viewPermissionName))
                    .Select(a => (Permission)Enum.Parse(typeof(Permission), a.viewPermissionName));
            }
 
            // give a list of permission, return a list that has all Edit/EditUnscoped/Delete permissions and their corresponding Views
            List<Permission> AddMissingPermissions(List<Permission> permissions)
            {
                // A null list is treated as empty, so the resource gets an empty list instead of
                // null.
                var actualPermissions = permissions ?? new List<Permission>();
                // FooEditUnscoped also ends in Edit, so the first call maps it to FooViewUnscoped
                // as well. The second call derives the same name, and Union removes the repeat.
                var editPermissions = GetViewPermissionsMatchingSuffix(actualPermissions, "Edit", "View")
                    .Union(GetViewPermissionsMatchingSuffix(actualPermissions, "EditUnscoped", "ViewUnscoped"));
                var deletePermissions = GetViewPermissionsMatchingSuffix(actualPermissions, "Delete", "View");

                // Union drops duplicates, so a View permission that is already granted appears
                // only once. The derived view permissions come before the original ones in the
                // result.
                return editPermissions.Union(deletePermissions).Union(actualPermissions).ToList();
            }

            resource.GrantedSpacePermissions = AddMissingPermissions(resource.GrantedSpacePermissions).ToList();
            resource.GrantedSystemPermissions = AddMissingPermissions(resource.GrantedSystemPermissions).ToList();
        }
    }
}

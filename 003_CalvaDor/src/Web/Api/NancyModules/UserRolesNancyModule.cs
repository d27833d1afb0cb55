/*
 * Registers the system-scoped HTTP routes for user roles: read, paged list, full list, create,
 * modify and delete. Each route lambda returns a builder chain from the base module that names the
 * entity and resource types, then attaches a description, paging, link templates and rules. Every
 * route that changes a role attaches AuthCacheIsInvalidated, and create and modify share the same
 * set of permission rules.
 */
using System;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Rules;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class UserRolesNancyModule : OctopusNancyModule
    {
        public UserRolesNancyModule()
            : base(RouteScoping.System)
        {
            Get["/userroles/{id}"] = () => this
                .Load<UserRole, UserRoleResource>()
                .WithDescription("Gets a single user role by ID.");

            Get["/userroles"] = () => this
                .Index<UserRole, UserRoleResource>("Name", false)
                .WithDescription("Lists all of the user roles in the current Octopus Deploy instance. The results will be sorted alphabetically by name.")
                .WithDefaultItemsPerPage()
                .WithRule(new SearchByPartialNameRule())
                .WithLinkTemplate((UserRoleRoutes r) => r.Index);

            // Nancy ranks a literal segment above a capture, so /userroles/all reaches ListAll
            // instead of being read as an {id}, even though the {id} route is registered first.
            Get["/userroles/all"] = () => this
                .ListAll<UserRole, UserRoleResource>("Name")
                .WithDescription("Lists all of the user roles in the current Octopus Deploy instance. The results will be sorted alphabetically by name.");

            // Create and the Put below attach the same four rules in the same order, so both ways
            // of saving a role definition are checked alike.
            Post["/userroles"] = () => this
                .Create<UserRole, UserRoleResource>()
                .WithDescription("Creates a custom user role definition.")
                .WithRule(new AuthCacheIsInvalidated())
                .WithRule(new SystemScopedUserRolesMustNotHaveSpacePermissionsRule())
                .WithRule(new UserRolePermissionsAtSystemOrSpaceLevelRule())
                .WithRule(new EditAndCreateForceViewPermissionRule());

            Put["/userroles/{id}"] = () => this
                .Modify<UserRole, UserRoleResource>()
                .WithDescription("Modifies an existing user role definition.")
                .WithRule(new AuthCacheIsInvalidated())
                .WithRule(new SystemScopedUserRolesMustNotHaveSpacePermissionsRule())
                .WithRule(new UserRolePermissionsAtSystemOrSpaceLevelRule())
                .WithRule(new EditAndCreateForceViewPermissionRule());

            Delete["/userroles/{id}"] = () => this
                .DeleteOnBackground<UserRole, UserRoleResource>()
                .WithDescription("Deletes an existing user role.")
                .WithRule(new AuthCacheIsInvalidated());
        }
    }
}

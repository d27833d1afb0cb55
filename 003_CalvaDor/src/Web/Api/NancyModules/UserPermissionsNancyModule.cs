/*
 * Serves a user's permission summary, permission configuration and CSV export under the user id
 * route, with mixed scoping. All three routes attach the same access rule, built with
 * allowSystemAdmin set to false.
 */
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Actions.Users;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Security;
using Octopus.Core.Authorization;
using Octopus.Core.Model;

namespace CalvaDor.Web.Api.NancyModules
{
    public class UserPermissionsNancyModule : OctopusNancyModule
    {
        public UserPermissionsNancyModule()
            : base(RouteScoping.Mixed)
        {
            // The rule reads the user id from the "id" route parameter. Renaming the placeholder
            // in the path also means changing userIdRouteParameter here and on the two routes
            // below.
            Get["/users/{id}/permissions"] = () => this.CustomAction<UserPermissionSetResource, UserGetPermissionsAction>()
                .WithDescription("Gets summarized permission information. Available for the current authenticated user only.")
                .WithRule(new PreventUnauthorizedAccessToOtherUsers(userIdRouteParameter: "id", allowSystemAdmin: false));

            Get["/users/{id}/permissions/configuration"] = () => this.CustomAction<UserPermissionSetResource, UserGetPermissionsConfigurationAction>()
                .WithDescription("Gets a summary of the configuration of the user's permissions information. Available for the current authenticated user only.")
                .WithRule(new PreventUnauthorizedAccessToOtherUsers(userIdRouteParameter: "id", allowSystemAdmin: false));

            // Unlike the two routes above, the export goes through the file action rather than a
            // custom action, so it returns a file instead of a resource.
            Get["/users/{id}/permissions/export"] = () => this.File<UserGetPermissionsExportAction>()
                .WithDescription("Gets list of permissions as a csv file. Available for the current authenticated user only.")
                .WithRule(new PreventUnauthorizedAccessToOtherUsers(userIdRouteParameter: "id", allowSystemAdmin: false));
        }
    }
}

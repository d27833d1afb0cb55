/*
 * Returns a permission set of the same shape as the plain permissions action, but filled from
 * GetUserPermissionsConfiguration instead of GetUserPermissions. Only the user themselves or an
 * administrator may read it. The self link points to the Configuration route. The Export and User
 * links match those of the plain set, so following Export gives the export route for this user ID.
 */
using System;
using Octopus.Core.Resources;
using Octopus.Core.Util;
using Octopus.Data;
using Octopus.Data.Model;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.Actions.Users
{
    public class UserGetPermissionsConfigurationAction : CustomActionWithIdResponder<UserGetPermissionsConfigurationAction>
    {
        static readonly OctopusJsonRegistration<UserPermissionSetResource> userPermissionRegistration =
            RegisterReturnedResponse<UserPermissionSetResource>(200);

        static readonly ForbiddenRegistration forbiddenRegistration =
            RegisterForbidden("As a non-administrator, you can only request your own permissions.");

        readonly IUserPermissionService userPermissionService;
        readonly UserRoutes userRoutes;
        readonly UserPermissionRoutes userPermissionRoutes;

        public UserGetPermissionsConfigurationAction(IUserPermissionService userPermissionService, UserRoutes userRoutes, UserPermissionRoutes userPermissionRoutes)
        {
            this.userPermissionService = userPermissionService;
            this.userRoutes = userRoutes;
            this.userPermissionRoutes = userPermissionRoutes;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            // The case-insensitive match on the principal's ID is checked first. An administrator
            // may read any user's configuration.
            if (!id.Equals(OctopusPrincipal.Id, StringComparison.OrdinalIgnoreCase) && !OctopusPrincipal.IsOctopusAdministrator())
                return forbiddenRegistration.Response();

            var result = userPermissionService.GetUserPermissionsConfiguration(id);

            // It uses the same userpermissionsets- prefix as the plain set, so both resources for
            // one user carry the same ID and differ only in content and self link.
            var resource = new UserPermissionSetResource
            {
                Id = $"userpermissionsets-{id}",
                SpacePermissions = result.SpacePermissions,
                SystemPermissions = result.SystemPermissions,
                Teams = result.Teams,
                Links = LinkCollection.Self(UrlTemplate.ResolvePartial(userPermissionRoutes.Configuration, new {id}))
                    .Add("Export", UrlTemplate.ResolvePartial(userPermissionRoutes.Export, new {id}))
                    .Add("User", UrlTemplate.Resolve(userRoutes.Get, new {id}))
            };
            return userPermissionRegistration.ReturnOctopusJson(this, resource);
        }
    }
}

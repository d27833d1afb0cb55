/*
 * Returns a user's permission set: the space permissions, system permissions and teams that
 * IUserPermissionService computes for the ID in the route. A caller may read only their own set
 * unless they are an administrator. The answer is wrapped in a UserPermissionSetResource whose
 * links point to this set, its CSV export and the user. It is sent through the registration
 * declared for status 200.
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
    public class UserGetPermissionsAction : CustomActionWithIdResponder<UserGetPermissionsAction>
    {
        static readonly OctopusJsonRegistration<UserPermissionSetResource> userPermissionRegistration =
            RegisterReturnedResponse<UserPermissionSetResource>(200);

        static readonly ForbiddenRegistration forbiddenRegistration =
            RegisterForbidden("As a non-administrator, you can only request your own permissions.");

        readonly IUserPermissionService userPermissionService;
        readonly UserPermissionRoutes userPermissionRoutes;
        readonly UserRoutes userRoutes;

        public UserGetPermissionsAction(IUserPermissionService userPermissionService, UserRoutes userRoutes, UserPermissionRoutes userPermissionRoutes)
        {
            this.userPermissionService = userPermissionService;
            this.userRoutes = userRoutes;
            this.userPermissionRoutes = userPermissionRoutes;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            // IDs compare case-insensitively, so a principal Users-1 may request users-1. Any
            // other ID needs the administrator check.
            if (!id.Equals(OctopusPrincipal.Id, StringComparison.OrdinalIgnoreCase) && !OctopusPrincipal.IsOctopusAdministrator())
                return forbiddenRegistration.Response();

            var result = userPermissionService.GetUserPermissions(id);

            // The set's ID is the user's ID with a prefix, so Users-1 becomes
            // userpermissionsets-Users-1.
            var resource = new UserPermissionSetResource
            {
                Id = $"userpermissionsets-{id}",
                SpacePermissions = result.SpacePermissions,
                SystemPermissions = result.SystemPermissions,
                Teams = result.Teams,
                Links = LinkCollection.Self(UrlTemplate.ResolvePartial(userPermissionRoutes.Index, new {id}))
                    .Add("Export", UrlTemplate.ResolvePartial(userPermissionRoutes.Export, new {id}))
                    .Add("User", UrlTemplate.Resolve(userRoutes.Get, new {id}))
            };
            return userPermissionRegistration.ReturnOctopusJson(this, resource);
        }
    }
}

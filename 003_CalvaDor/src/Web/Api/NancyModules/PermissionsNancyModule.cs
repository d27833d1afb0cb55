/*
 * Exposes one system-scoped GET route, /permissions/all, which hands the request to a custom
 * responder under the user role resource type and returns the permission descriptions and
 * restrictions named in its description.
 */
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class PermissionsNancyModule : OctopusNancyModule
    {
        public PermissionsNancyModule() : base(RouteScoping.System)
        {
            Get["/permissions/all"] = () => this.CustomAction<UserRoleResource, PermissionDefinitionsResponder>().WithDescription("Gets a dictionary of available permissions and their descriptions and restrictions");
        }
    }
}

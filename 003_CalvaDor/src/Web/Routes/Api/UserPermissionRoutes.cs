/*
 * Per-user permission routes resolved through MixedScopeRoutes.Route, each taking the user id in
 * the path and optional spaces and includeSystem filters.
 */
namespace CalvaDor.Web.Routes.Api
{
    public class UserPermissionRoutes : MixedScopeRoutes
    {
        public string Index => Route("users/{id}/permissions{?spaces,includeSystem}");
        public string Configuration => Route("users/{id}/permissions/configuration{?spaces,includeSystem}");
        public string Export => Route("users/{id}/permissions/export{?spaces,includeSystem}");
    }
}

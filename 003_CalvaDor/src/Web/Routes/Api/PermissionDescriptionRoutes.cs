/*
 * Builds the single system-level route listing all permissions.
 */
namespace CalvaDor.Web.Routes.Api
{
    public class PermissionDescriptionRoutes : SystemRoutes
    {
        public string Template => Route("permissions/all");
    }
}

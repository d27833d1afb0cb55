/*
 * Builds the single parameterless system-level route for maintenance configuration.
 */
namespace CalvaDor.Web.Routes.Api
{
    public class MaintenanceConfigurationRoutes : SystemRoutes
    {
        public string Template => Route("maintenanceconfiguration");
    }
}

/*
 * Builds system-level routes for server configuration and its settings.
 */
namespace CalvaDor.Web.Routes.Api
{
    public class ServerConfigurationRoutes : SystemRoutes
    {
        public string Template => Route("serverconfiguration");
        public string Settings => Route("serverconfiguration/settings");
    }
}

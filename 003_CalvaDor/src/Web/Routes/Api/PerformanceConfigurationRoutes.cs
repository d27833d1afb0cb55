/*
 * Builds the single parameterless system-level route for performance configuration.
 */
namespace CalvaDor.Web.Routes.Api
{
    public class PerformanceConfigurationRoutes : SystemRoutes
    {
        public string Template => Route("performanceconfiguration");
    }
}

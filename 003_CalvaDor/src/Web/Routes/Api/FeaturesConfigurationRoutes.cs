/*
 * Builds the single parameterless system-level route for features configuration.
 */
namespace CalvaDor.Web.Routes.Api
{
    public class FeaturesConfigurationRoutes : SystemRoutes
    {
        public string Template => Route("featuresconfiguration");
    }
}

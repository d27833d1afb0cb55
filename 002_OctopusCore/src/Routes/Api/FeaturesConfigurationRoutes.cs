/*
 * Builds the variable-free API route for the features configuration resource.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct FeaturesConfigurationRoutes
    {
        readonly RouteBuilder routeBuilder;

        public FeaturesConfigurationRoutes(RouteBuilder routeBuilder) => this.routeBuilder = routeBuilder;

        public string Template => routeBuilder.RouteForApi("featuresconfiguration");
    }
}

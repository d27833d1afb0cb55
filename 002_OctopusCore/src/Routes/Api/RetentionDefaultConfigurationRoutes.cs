/*
 * Exposes the single fixed configuration/retention-default route, built through the RouteBuilder
 * supplied at construction, with no parameters.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct RetentionDefaultConfigurationRoutes
    {
        readonly RouteBuilder routeBuilder;
        public RetentionDefaultConfigurationRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        public string Template => routeBuilder.RouteForApi("configuration/retention-default");
    }
}

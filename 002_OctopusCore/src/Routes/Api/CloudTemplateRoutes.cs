/*
 * Builds the metadata route for a cloud template id, with optional package and feed query
 * variables.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct CloudTemplateRoutes
    {
        readonly RouteBuilder routeBuilder;
        public CloudTemplateRoutes(RouteBuilder routeBuilder) => this.routeBuilder = routeBuilder;

        public string CloudTemplateMetadata => routeBuilder.RouteForApi("cloudtemplate/{id}/metadata{?packageId,feedId}");
    }
}

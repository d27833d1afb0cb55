
/*
 * Gives the v2 logo template, which differs from the ActionTemplateRoutes logo only by the /v2
 * segment before its optional query.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct ActionTemplateV2Routes
    {
        private readonly RouteBuilder routeBuilder;

        public ActionTemplateV2Routes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }
        public string Logo => routeBuilder.RouteForApi("actiontemplates/{typeOrId}/logo/v2{?cb}");
    }
}

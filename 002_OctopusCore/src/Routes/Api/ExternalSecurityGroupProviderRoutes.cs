/*
 * Builds the single fixed route that lists external security group providers.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct ExternalSecurityGroupProviderRoutes
    {
        readonly RouteBuilder routeBuilder;
        public ExternalSecurityGroupProviderRoutes(RouteBuilder routeBuilder) => this.routeBuilder = routeBuilder;

        public string Index => routeBuilder.RouteForApi("externalsecuritygroupproviders");
    }
}

/*
 * Exposes one fixed route, permissions/all, resolved through the injected RouteBuilder; its
 * Template takes no placeholders.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct PermissionDescriptionRoutes
    {
        readonly RouteBuilder routeBuilder;
        public PermissionDescriptionRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }
        public string Template => routeBuilder.RouteForApi("permissions/all");
    }
}

/*
 * Builds the fixed route that lists all machine roles.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct MachineRoleRoutes
    {
        readonly RouteBuilder routeBuilder;

        public MachineRoleRoutes(RouteBuilder routeBuilder) => this.routeBuilder = routeBuilder;
        public string Index => routeBuilder.RouteForApi("machineroles/all");
    }
}

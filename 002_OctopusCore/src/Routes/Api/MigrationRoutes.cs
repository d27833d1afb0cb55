/*
 * Builds fixed API routes for partial export and import migrations.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct MigrationRoutes
    {
        readonly RouteBuilder routeBuilder;

        public MigrationRoutes(RouteBuilder routeBuilder) => this.routeBuilder = routeBuilder;

        public string PartialExport => routeBuilder.RouteForApi("migrations/partialexport");

        public string Import => routeBuilder.RouteForApi("migrations/import");
    }
}

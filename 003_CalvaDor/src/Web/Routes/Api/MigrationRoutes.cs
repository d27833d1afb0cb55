/*
 * Builds system-level routes for partial export and import migrations.
 */
namespace CalvaDor.Web.Routes.Api
{
    public class MigrationRoutes : SystemRoutes
    {
        public string PartialExport => Route("migrations/partialexport");
        public string Import => Route("migrations/import");
    }
}

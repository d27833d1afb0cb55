/*
 * Lists the project import-export endpoints, all fixed paths under projects/import-export with no
 * placeholders, resolved through the RouteBuilder given at construction. ImportFiles and
 * ImportPreview sit beside and beneath the import path.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct ProjectImportExportRoutes
    {
        readonly RouteBuilder routeBuilder;
        public ProjectImportExportRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        public string Export => routeBuilder.RouteForApi("projects/import-export/export");
        public string Import => routeBuilder.RouteForApi("projects/import-export/import");
        public string ImportFiles => routeBuilder.RouteForApi("projects/import-export/import-files");
        public string ImportPreview => routeBuilder.RouteForApi("projects/import-export/import/preview");
    }
}

/*
 * Registers system-scoped POST endpoints that queue partial-export and import migrations, each
 * mapping its migration resource to its own responder.
 */
namespace CalvaDor.Web.Api.NancyModules
{
    using Octopus.Core.Resources.Migrations;
    using CalvaDor.Web.Api.Actions;
    using CalvaDor.Web.Infrastructure;
    using CalvaDor.Web.Infrastructure.Api;

    public class MigrationNancyModule : OctopusNancyModule
    {
        public MigrationNancyModule() : base(RouteScoping.System)
        {
           // A 200 response means the migration was queued, not that the export has finished.
           Post["/migrations/partialexport"] =
                _ => this.CustomAction<MigrationPartialExportResource, MigrationPartialExportResponder>()
                    .WithDescription("Returns HTTP OK (200) when a partial-export migration has been queued.");

           // Import follows the same queued pattern as the partial export, with its own resource
           // and responder.
           Post["/migrations/import"] =
                _ => this.CustomAction<MigrationImportResource, MigrationImportResponder>()
                    .WithDescription("Returns HTTP OK (200) when an import migration has been queued.");
        }
    }
}

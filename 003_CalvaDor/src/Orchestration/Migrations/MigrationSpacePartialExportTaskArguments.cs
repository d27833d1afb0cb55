/*
 * Task payload carrying the partial-export request resource.
 */
using Octopus.Core.Resources.Migrations;

namespace CalvaDor.Orchestration.Migrations
{
    public class MigrationSpacePartialExportTaskArguments
    {
        public SpacePartialExportResource MigrationResource;
    }
}

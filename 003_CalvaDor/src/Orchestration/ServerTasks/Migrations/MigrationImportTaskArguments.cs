
/*
 * Wraps a migration import resource and a partial export resource as task arguments.
 */
namespace CalvaDor.Orchestration.ServerTasks.Migrations
{
    public class MigrationImportTaskArguments
    {
        public MigrationImportResource MigrationResource;
    }

    public class MigrationPartialExportTaskArguments
    {
        public MigrationPartialExportResource MigrationResource;
    }
}
